namespace GspiLibrary
{
    /// <summary>
    /// Abstract base class defining an opened upload area.
    /// </summary>
    public abstract class AreaCode
    {
        protected AreaCode(byte code)
        {
            // The code is fixed at construction and is what request messages send.
            Code = code;
        }
        /// <summary>
        /// Gets the code.
        /// </summary>
        /// <value>The code.</value>
        public byte Code { get; private set; }
    }

    /// <summary>
    /// Definition of standard Loop modules
    /// </summary>
    public class LoopAreaCode : AreaCode
    {
        /// <summary>
        /// Shared instances, so equal areas can be compared by reference; codes 0x81 and up are log
        /// and data areas.
        /// </summary>
        private static LoopAreaCode firmwareArea = new LoopAreaCode(0x01);
        private static LoopAreaCode configArea = new LoopAreaCode(0x02);
        private static LoopAreaCode systemLogArea = new LoopAreaCode(0x81);
        private static LoopAreaCode loopLogArea = new LoopAreaCode(0x82);
        private static LoopAreaCode persistentDataArea = new LoopAreaCode(0x83);
        private static LoopAreaCode itemSchemaArea = new LoopAreaCode(0x84);

        public LoopAreaCode(byte code) : base(code)
        {
        }

        /// <summary>
        /// Gets the firmware area.
        /// </summary>
        /// <value>The firmware area.</value>
        public static LoopAreaCode Firmware
        {
            get { return firmwareArea; }
        }

        /// <summary>
        /// Gets the config area.
        /// </summary>
        /// <value>The config area.</value>
        public static LoopAreaCode Config
        {
            get { return configArea; }
        }

        /// <summary>
        /// Gets the ssytem log area.
        /// </summary>
        /// <value>The ssytem log area.</value>
        public static LoopAreaCode SystemLog
        {
            get { return systemLogArea; }
        }

        /// <summary>
        /// Gets the loop log area.
        /// </summary>
        /// <value>The loop log area.</value>
        public static LoopAreaCode LoopLog
        {
            get { return loopLogArea; }
        }

        /// <summary>
        /// Gets the persistent data area.
        /// </summary>
        /// <value>The persistent data area.</value>
        public static LoopAreaCode PersistentData
        {
            get { return persistentDataArea; }
        }

        /// <summary>
        /// Gets the item schema area.
        /// </summary>
        /// <value>The item schema area.</value>
        public static LoopAreaCode ItemSchemaArea
        {
            get { return itemSchemaArea; }
        }
    }
}
