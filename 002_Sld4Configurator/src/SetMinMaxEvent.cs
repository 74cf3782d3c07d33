namespace Sld4Configurator
{
    /// <summary>
    /// Delegate SetMinMaxEvent
    /// </summary>
    /// <param name="e">The <see cref="MinMaxEventArgs" /> instance containing the event data.</param>
    public delegate void SetMinMaxEvent(MinMaxEventArgs e);
}
