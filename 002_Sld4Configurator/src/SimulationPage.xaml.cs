namespace Sld4Configurator
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using GspiLibrary;
    using Sld4Configurator.GraphControls;

    /// <summary>
    /// An instance of this class represents the simulation page.
    /// </summary>
    public sealed partial class SimulationPage : Page
    {
        /// <summary>
        /// Signature used with Dispatcher.BeginInvoke to hand a batch of captured vehicles from the
        /// polling thread to the UI thread.
        /// </summary>
        private delegate void AddVehiclesToList(Collection<VehicleItem> monitoredVehicles);

        /// <summary>
        /// Parameterless signature used with Dispatcher.BeginInvoke to run RecordEnded on the UI
        /// thread once a capture thread finishes.
        /// </summary>
        private delegate void RunFunction();

        /// <summary>
        /// Wait budget passed to each GetCapturedVehicles call, and also the idle sleep between
        /// polling rounds that return no vehicles.
        /// </summary>
        private const int PollingPeriodMS = 1000;
        private readonly ColumnSorting columnSorting = new ColumnSorting();

        /// <summary>
        /// Written by the UI thread (End Capture) and by the capture thread (on errors), and read
        /// by the capture loop, so it is volatile so each thread sees the other's writes.
        /// </summary>
        private volatile bool shouldRun = true;

        /// <summary>
        /// Initializes a new instance of the SimulationPage class.
        /// </summary>
        public SimulationPage()
        {
            this.InitializeComponent();

            this.ViewModel = new SimulationViewModel();

            this.lstVehicles.PreviewKeyDown += this.VehicleList_PreviewKeyDown;

            // The "#" column shows AlternationIndex, and AlternationCount is bound to
            // Vehicles.Count. Resetting the binding makes existing rows take new numbers after an
            // insert or removal.
            this.ViewModel.Vehicles.CollectionChanged += (sender, args) =>
                {
                    ////Force re-evaluation of binding - used to force reset binding of "#" column to re-eval
                    ////# of items in collection
                    var temp = this.orderColumn.DisplayMemberBinding;
                    this.orderColumn.DisplayMemberBinding = null;
                    this.orderColumn.DisplayMemberBinding = temp;
                };

            this.DataContext = this.ViewModel;

            // A vehicle file given at startup is loaded straight away. The check compares against
            // an empty string only, so a null path would still reach LoadVehicles.
            if (App.VehiclePath != string.Empty)
            {
                this.ViewModel.LoadVehicles(App.VehiclePath);
            }
        }

        /// <summary>
        /// Gets or sets a reference to the current view model for this page
        /// </summary>
        public SimulationViewModel ViewModel { get; set; }

        private void VehicleList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ////Move up one in the list with up arrow key
            if (e.Key == Key.Up)
            {
                // Up is handled only when there is a row above. At the top the key goes on to the
                // ListView's default handling.
                if (this.lstVehicles.SelectedIndex > 0)
                {
                    this.lstVehicles.SelectedIndex--;
                    e.Handled = true;
                }
            }

            ////Move down one in list with down arrow key
            else if (e.Key == Key.Down)
            {
                // Down is handled only when there is a row below, the same as for Up.
                if (this.lstVehicles.SelectedIndex < this.lstVehicles.Items.Count - 1)
                {
                    this.lstVehicles.SelectedIndex++;
                    e.Handled = true;
                }
            }

            ////Delete item with delete key
            else if (e.Key == Key.Delete && this.lstVehicles.SelectedItem != null)
            {
                // Deleting with the key is blocked while a capture is communicating, so rows are
                // not removed while the capture thread is inserting them.
                if (!SharedInfo.SharedBindings.IsCommunicating)
                {
                    this.DeleteSelectedItems();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Event handler for clicking on the Load button. Asks the view model to load vehicles and
        /// reports an invalid file.
        /// </summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="e">The routed event arguments</param>
        private void Load_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.ViewModel.LoadVehicles();
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_InvalidFile"),
                    SharedInfo.GetStringResource("loc_Caption_InvalidFile"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Event handler for clicking on the save button. Asks the file service for a path then saves
        /// the file.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.ViewModel.SaveVehicles();
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_SaveUnsuccessful"),
                    SharedInfo.GetStringResource("loc_SaveUnsuccessful"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Event handler for clicking the move down button. Moves the selected item down one row in
        /// the displayed list if there is something below it.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            int index = this.lstVehicles.SelectedIndex;
            // The last row cannot move down. With 5 rows, only indexes 0 to 3 swap with the next
            // row. Index -1, meaning no selection, also fails this check.
            if (index >= 0 && index < this.ViewModel.Vehicles.Count - 1)
            {
                ////Fix odd bug - need to set selected index to null before attempting to move down
                this.lstVehicles.SelectedItem = null;

                this.ViewModel.SwapItems(index, index + 1);

                // The selection follows the moved row to its new position.
                this.lstVehicles.SelectedIndex = index + 1;
            }
        }

        /// <summary>
        /// Event handler for clicking the move up button. Moves the selected item up one row in the
        /// displayed list if there is something above it.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            int index = this.lstVehicles.SelectedIndex;
            // Row 0 cannot move up. Index -1, meaning no selection, also fails this check.
            if (index > 0)
            {
                ////Fix odd bug - need to set selected index to null before attempting to move up
                this.lstVehicles.SelectedItem = null;

                this.ViewModel.SwapItems(index, index - 1);

                this.lstVehicles.SelectedIndex = index - 1;
            }
        }

        /// <summary>
        /// Event handler for clicking the delete button. Removes the selected item from the list and
        /// sets the selected item to the following item, or last item if you've deleted the last in the
        /// list.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            this.DeleteSelectedItems();
        }

        /// <summary>
        /// Remove the currently selected items from the list of vehicles in the Simulation
        /// view model and change the selection to the following vehicle.
        /// </summary>
        private void DeleteSelectedItems()
        {
            // The index of the first selected row is read before removal, so the selection can be
            // put back near where the deleted rows were.
            int index = this.lstVehicles.SelectedIndex;
            VehicleItemViewModel[] selectedVehicles =
                this.lstVehicles.SelectedItems.Cast<VehicleItemViewModel>().ToArray();

            // Removal works from a copied array, so changes to SelectedItems during the loop do
            // not affect iteration.
            for (int i = selectedVehicles.Length - 1; i >= 0; --i)
            {
                this.ViewModel.Vehicles.Remove(selectedVehicles[i]);
            }

            // If the list is empty afterwards, setting index 0 leaves nothing selected.
            if (index <= 0)
            {
                this.lstVehicles.SelectedIndex = 0;
            }
            else
            {
                this.lstVehicles.SelectedIndex = Math.Min(index, this.ViewModel.Vehicles.Count - 1);
            }

            this.lstVehicles.Focus();
        }

        /// <summary>
        /// Event handler for clicking on the "Delete all" button. Asks the user if they're sure they
        /// wish to delete all vehicles, if yes, clears the vehicle list.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    SharedInfo.GetStringResource("loc_DeleteAllWarning"),
                    SharedInfo.GetStringResource("loc_DeleteAll"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                this.ViewModel.Vehicles.Clear();
            }
        }

        /// <summary>
        /// Event handler for the clicking on the add button. Adds a vehicle
        /// to the beginning of the list with row one selected and give the
        /// list focus.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // New vehicles always go to the top of the list, at index 0.
            VehicleItemViewModel newVehicle = this.ViewModel.AddItem(0);
            this.lstVehicles.SelectedItem = newVehicle;
            this.lstVehicles.Focus();
        }

        /// <summary>
        /// Event handler for the clicking on the duplicate button. Inserts a vehicle with
        /// identical properties into the position following the currently selected vehicle.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            // The index in Vehicles, which differs from the displayed one once a column is sorted.
            int selectedIndex = this.ViewModel.Vehicles.IndexOf(this.lstVehicles.SelectedItem as VehicleItemViewModel);
            if (selectedIndex < 0)
            {
                return;
            }

            this.ViewModel.InsertDuplicate(selectedIndex);
            // Reselects the row at selectedIndex after the duplicate is inserted.
            this.lstVehicles.SelectedItem = this.ViewModel.Vehicles[selectedIndex];
        }

        /// <summary>
        /// Event handler for clicking on the simulate button, copies the current
        /// vehicle list to the hardware. Displays a message if there is an problem.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void Simulate_Click(object sender, RoutedEventArgs e)
        {
            // Loop id 255 is refused before anything is sent. Every vehicle is checked, and one
            // match blocks the whole simulation.
            if (this.ViewModel.Vehicles.Any(v => v.LoopId == LoopId.Overflow))
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_SimulationItemsUseOverflowLoopID"),
                    SharedInfo.GetStringResource("loc_Simulate"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }

            try
            {
                string cardsFailed;
                // cardsFailed comes back null or empty when every card accepted the list.
                // Otherwise it holds the failing cards, which are added to the message.
                this.ViewModel.SimulateVehicles(out cardsFailed);

                if (string.IsNullOrEmpty(cardsFailed))
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_VehicleSimulationSuccessful"),
                        SharedInfo.GetStringResource("loc_Simulate"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
                else
                {
                    string failedMessage =
                        SharedInfo.GetStringResource("loc_VehicleSimulationsFailedForCards") + "\n\n" + cardsFailed;
                    MessageBox.Show(
                        failedMessage,
                        SharedInfo.GetStringResource("loc_Simulate"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }
            catch (ArgumentException)
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_SimulationItemsContainInvalidItems"),
                    SharedInfo.GetStringResource("loc_Simulate"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
            catch (System.ComponentModel.DataAnnotations.ValidationException)
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_SimulationItemsContainInvalidItems"),
                    SharedInfo.GetStringResource("loc_Simulate"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_VehicleSimulationIOError"),
                    SharedInfo.GetStringResource("loc_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Event handler for clicking on the begin simulate button, turns generation of
        /// simulated vehicles on and off.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void BeginSimulate_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts and stops continuous simulation, depending on the view
            // model's Simulating flag.
            if (!this.ViewModel.Simulating)
            {
                // The same loop id 255 check as Simulate runs only when starting. Stopping skips
                // it.
                if (this.ViewModel.Vehicles.Any(v => v.LoopId == LoopId.Overflow))
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_SimulationItemsUseOverflowLoopID"),
                        SharedInfo.GetStringResource("loc_Simulate"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                    return;
                }

                try
                {
                    // The callback receives errors raised after simulation has started. Argument
                    // and validation errors raised while starting are caught below.
                    this.ViewModel.BeginSimulation(ex => 
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_VehicleSimulationError") + ex.Message,
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error));
                }
                catch (ArgumentException)
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_SimulationItemsContainInvalidItems"),
                        SharedInfo.GetStringResource("loc_Simulate"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                }
                catch (System.ComponentModel.DataAnnotations.ValidationException)
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_SimulationItemsContainInvalidItems"),
                        SharedInfo.GetStringResource("loc_Simulate"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                }
            }
            else
            {
                this.ViewModel.StopSimulating();
            }
        }

        /// <summary>
        /// Event handler for the Capture or Capture All toggle button, asks whether to keep the current
        /// vehicles, then starts capturing vehicles and monitoring IO lines.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void Record_Checked(object sender, RoutedEventArgs e)
        {
            bool shouldProfile = false;
            MessageBoxResult result;

            // An empty list starts capture without asking. Otherwise Yes keeps the existing
            // vehicles, No clears them, and Cancel unchecks both toggles and starts nothing.
            if (this.ViewModel.Vehicles.Count != 0)
            {
                result = MessageBox.Show(
                    SharedInfo.GetStringResource("loc_ProfileLossOfData"),
                    SharedInfo.GetStringResource("loc_CaptureVehicles"),
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    shouldProfile = true;
                }
                else if (result == MessageBoxResult.No)
                {
                    this.ViewModel.Vehicles.Clear();
                    shouldProfile = true;
                }
                else
                {
                    this.chkRecord.IsChecked = false;
                    this.chkRecordAll.IsChecked = false;
                }
            }
            else
            {
                shouldProfile = true;
            }

            if (shouldProfile)
            {
                // Set before the thread starts and cleared only in RecordEnded, which runs on the
                // UI thread when the thread finishes.
                SharedInfo.SharedBindings.IsCommunicating = true;

                Thread backthread;

                // The toggle's x:Name decides the capture mode. Renaming it in XAML silently
                // switches to capture-all.
                if ((sender as ToggleButton).Name == "chkRecord")
                {
                    backthread = new Thread(this.RecordVehicles);
                }
                else
                {
                    backthread = new Thread(this.RecordAllVehicles);
                }

                // As a background thread, a capture still running does not keep the process alive
                // at exit.
                backthread.IsBackground = true;

                // Reset before Start because an earlier End Capture left it false, which would
                // make the new loop exit at once.
                this.shouldRun = true;
                backthread.Start();

                this.ViewModel.MonitorIOPorts(ex =>
                {
                    var message = SharedInfo.GetStringResource("loc_IOMonitoringError")
                                  + ex.Message;

                    MessageBox.Show(
                        message,
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
            }
        }

        /// <summary>
        /// Event handler for the end capture button, stops capturing and monitoring IO lines.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void Record_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only signals the loop. The thread finishes its current poll, sends acknowledgements,
            // then queues RecordEnded.
            this.shouldRun = false;
            this.ViewModel.StopMonitorIOPorts();
        }

        /// <summary>
        /// This method polls the card and adds any vehicles it gets to the simulation view model that
        /// will be displayed.
        /// </summary>
        private void RecordVehicles()
        {
            // Passing 1 makes CaptureVehicles poll only SharedInfo.CardAddress.
            this.CaptureVehicles(1);
            this.Dispatcher.BeginInvoke(new RunFunction(this.RecordEnded));
        }

        /// <summary>
        /// This method polls each card on the network, adding any vehicles it gets to the simulation
        /// view model that will be displayed.
        /// </summary>
        private void RecordAllVehicles()
        {
            // Defaults to 1 card if the count cannot be read. A zero or negative reply is also
            // raised to 1.
            int numberOfCards = 1;
            var extensionItem = new Item 
            { 
                ExtId = SharedInfo.ConnectedDeviceDetails.LinkCardsExtensionId, 
                ItemId = SharedInfo.ConnectedDeviceDetails.LinkCardsItemId 
            };
            GenericModule module = new GenericModule(SharedInfo.Gspi);
            
            try
            {
                // Reads the linked-card count from card address 1.
                Item response = module.GetItem(SharedInfo.CardMaster, extensionItem);
                if (response != null)
                {
                    numberOfCards = response.Value[0] <= 0 ? 1 : response.Value[0];
                }
                else
                {
                    // On failure the capture below still runs, but shouldRun is false, so the loop
                    // ends at once and only RecordEnded follows.
                    this.shouldRun = false;
                    // This runs on the capture thread, so the message box is shown off the UI
                    // thread.
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_GetSlavesFailed"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (GspiMessageStatusException)
            {
                this.shouldRun = false;
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_GetSlavesFailed"),
                    SharedInfo.GetStringResource("loc_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            this.CaptureVehicles(numberOfCards);

            this.Dispatcher.BeginInvoke(new RunFunction(this.RecordEnded));
        }

        /// <summary>
        /// This is the method that polls slave cards on the network for vehicle data.
        /// </summary>
        /// <param name="numberOfCards">Number of cards on the network to poll.</param>
        private void CaptureVehicles(int numberOfCards)
        {
            int failCount = 0;
            //// Store toggle commands for each card in a dictionary
            Dictionary<byte, bool> toggleCommands = new Dictionary<byte, bool>();
            //// Record if a card has or has not responded to getting vehicles only once
            Dictionary<byte, bool> hasResponded = new Dictionary<byte, bool>();
            // Item ids requested with each captured vehicle. They are passed as they stand.
            byte[] itemsToGet = { 1, 2, 3, 4, 5, 6, 7, 8, 11, 12, 129, 130, 131, 132, 133 };
            this.ViewModel.VehicleCaptureConnectionError = false;

            var module = new DetectorModule<SLD4ExtensionMessage>(SharedInfo.Gspi);

            while (this.shouldRun)
            {
                IEnumerable<VehicleItem> monitoredVehicles = null;
                // Card addresses start at 1. The loop stops as soon as shouldRun goes false, even
                // in the middle of a round.
                for (byte i = 1; i <= numberOfCards && this.shouldRun; i++)
                {
                    // In single-card mode the loop variable becomes the configured address. The
                    // check i <= 1 then ends the round after one poll, unless that address is 0 or
                    // 1.
                    if (numberOfCards == 1)
                    {
                        i = SharedInfo.CardAddress;
                    }

                    // A disconnect during capture ends the loop without sending more requests.
                    if (SharedInfo.ConnectedDeviceDetails == null)
                    {
                        this.shouldRun = false;
                        break;
                    }

                    DateTime waitStart = DateTime.Now;
                    try
                    {
                        //// If card is not found in dictionary, add new key with initial value false
                        if (!toggleCommands.ContainsKey(i))
                        {
                            // Each card starts with toggle false, and its entry lasts for the
                            // whole capture session.
                            toggleCommands.Add(i, false);
                        }

                        if (!hasResponded.ContainsKey(i))
                        {
                            hasResponded.Add(i, false);
                        }

                        try
                        {
                            // The toggle value goes with each request. It is flipped only after a
                            // success, so after a failure the same request is repeated.
                            monitoredVehicles = module.GetCapturedVehicles(
                                i,
                                SimulationViewModel.NumberOfVehiclesToRetreive,
                                false,
                                toggleCommands[i],
                                waitStart,
                                PollingPeriodMS,
                                itemsToGet);

                            // Any success resets the consecutive failure count and clears the
                            // connection warning.
                            failCount = 0;
                            this.ViewModel.VehicleCaptureConnectionError = false;

                            //// A response was successful, flip toggle command for next get vehicle request
                            toggleCommands[i] = !toggleCommands[i];

                            //// GetCapturedVehicles worked
                            hasResponded[i] = true;

                            //// Adding vehicles has to happen in the UI thread
                            this.Dispatcher.BeginInvoke(new AddVehiclesToList(this.AddVehicleProfilesToList), monitoredVehicles);
                        }
                        catch (GspiMessageStatusException exception)
                        {
                            GspiDebug.WriteDebugGspiInterrogationResponseStatus(
                                "CaptureVehicles Card: " + i.ToString(CultureInfo.InvariantCulture),
                                exception.Status);

                            //// GetCapturedVehicles failed for this card, force DetectorModule to keep same command
                            hasResponded[i] = false;

                            // Statuses ranked below MessageErrors count as retryable
                            // failures. That status or higher ends capture.
                            if (exception.Status < GspiMessageStatus.MessageErrors)
                            {
                                failCount++;
                            }
                            else
                            {
                                this.shouldRun = false;
                            }
                        }
                    }
                    catch (GspiMessageStatusException exception)
                    {
                        GspiDebug.WriteDebugGspiInterrogationResponseStatus("RecordVehicles:GetEventTimeItem", exception.Status);

                        if (exception.Status < GspiMessageStatus.MessageErrors)
                        {
                            failCount++;
                        }
                        else
                        {
                            this.shouldRun = false;
                            MessageBox.Show(
                                SharedInfo.GetStringResource("loc_Error_IO"),
                                SharedInfo.GetStringResource("loc_Error"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                }

                // More than two failures without a success in between show the connection error. A
                // single later success clears it.
                if (failCount > 2)
                {
                    this.ViewModel.VehicleCaptureConnectionError = true;
                }

                ////If sleep time is left over - sleep
                if (this.shouldRun)
                {
                    // A round that returned vehicles polls again at once. An empty round waits for
                    // PollingPeriodMS. Only the last card's result in the round is checked.
                    if (monitoredVehicles == null || monitoredVehicles.Count() <= 0)
                    {
                        Thread.Sleep(PollingPeriodMS);
                    }
                }
            }

            //// Send any pending acknowledges before exiting
            foreach (KeyValuePair<byte, bool> card in hasResponded)
            {
                // Only cards whose latest poll succeeded are acknowledged. A failure sets
                // hasResponded false, so that card is skipped.
                if (card.Value)
                {
                    try
                    {
                        module.AcknowledgeReceivedVehicles(card.Key);
                    }
                    catch (GspiMessageStatusException exception)
                    {
                        GspiDebug.WriteDebugGspiInterrogationResponseStatus(
                            "recordVehicles: Sending acknowledge vehicle message", 
                            exception.Status);
                    }
                }
            }
        }

        /// <summary>
        /// This is called from the polling thread to update the UI thread with the captured vehicles.
        /// </summary>
        /// <param name="monitoredVehicles">A list of vehicles monitored from the cards</param>
        private void AddVehicleProfilesToList(Collection<VehicleItem> monitoredVehicles)
        {
            bool first = false;
            // Only when the top row or nothing is selected is the selection moved to the newest
            // vehicle. Otherwise the user's row stays selected.
            if (this.lstVehicles.SelectedIndex <= 0)
            {
                first = true;
            }

            foreach (SLD4VehicleItem vehicle in monitoredVehicles.OfType<SLD4VehicleItem>())
            {
                // Each vehicle goes in at index 0, so the last one in the batch ends up at the
                // top. Items that are not SLD4VehicleItem are skipped.
                this.ViewModel.Vehicles.Insert(0, new VehicleItemViewModel(vehicle));
            }

            if (monitoredVehicles != null && monitoredVehicles.Count > 0)
            {
                if (first)
                {
                    this.lstVehicles.SelectedIndex = 0;
                }
                else
                {
                    // The inserts move the selected row down, so it is brought back into view.
                    this.lstVehicles.ScrollIntoView(this.lstVehicles.SelectedItem);
                    var selectedListViewItem =
                        this.lstVehicles.ItemContainerGenerator.ContainerFromItem(this.lstVehicles.SelectedItem)
                        as ListViewItem;
                    // ContainerFromItem returns null for rows that are not realized.
                    if (selectedListViewItem != null)
                    {
                        selectedListViewItem.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Called when recording ends, clears the communicating flag and resets the capture buttons.
        /// </summary>
        private void RecordEnded()
        {
            // Runs on the UI thread through the Dispatcher, so the toggles can be reset safely.
            SharedInfo.SharedBindings.IsCommunicating = false;
            this.chkRecord.IsChecked = false;
            this.chkRecordAll.IsChecked = false;
            this.ViewModel.VehicleCaptureConnectionError = false;
        }

        /// <summary>
        /// Event handler for when the selected item in the vehicle list changes. Brings the selected
        /// item into view and shows its data buffer in the vehicle data graph.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void VehicleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Focusing the row keeps the keyboard handling in VehicleList_PreviewKeyDown on the
            // list after a programmatic selection.
            if (this.lstVehicles.SelectedItem != null
                && this.lstVehicles.ItemContainerGenerator != null)
            {
                this.lstVehicles.ScrollIntoView(this.lstVehicles.SelectedItem);
                var selectedListViewItem =
                    this.lstVehicles.ItemContainerGenerator.ContainerFromItem(this.lstVehicles.SelectedItem) as ListViewItem;

                if (selectedListViewItem != null)
                {
                    selectedListViewItem.Focus();
                }
            }

            // With no selection or no data buffer, the graph gets an empty model with all bounds
            // and the threshold at zero, which clears it.
            Collection<DataPoint> data = new Collection<DataPoint>();
            int maxX = 0;
            int maxY = 0;
            uint threshold = 0;

            // SelectionChanged from a selector inside a row would also bubble here, so the list
            // is taken from the sender, where the handler is attached.
            var source = (ListBox)sender;

            if (source.SelectedItems.Count > 0)
            {
                // With extended selection, only the first selected vehicle is graphed.
                var vehicle = source.SelectedItems[0] as VehicleItemViewModel;
                if (vehicle.DataBuffer != null)
                {
                    for (int i = 0; i < vehicle.DataBuffer.Count; i++)
                    {
                        data.Add(new DataPoint(i, vehicle.DataBuffer[i]));
                    }

                    // The Y range runs up to the peak deviation.
                    maxY = (int)vehicle.Vehicle.DataPeakDeviation;
                    // The X range is the sample count times the sample period, for example 200
                    // samples × 5 = 1000. Data points use sample indexes as X.
                    maxX = (vehicle.Vehicle.DataBuffer.Count * vehicle.Vehicle.DataBufferSamplePeriod); 
                    threshold = vehicle.Vehicle.DataThreshold;
                }
            }

            var vehicleDataGraphViewModel = new VehicleDataGraphViewModel
            {
                MaxX = maxX,
                MaxY = maxY,
                MinX = 0,
                MinY = 0,
            };

            foreach (var point in data)
            {
                vehicleDataGraphViewModel.Data.Add(point);
            }

            vehicleDataGraphViewModel.Threshold = threshold;

            this.vehicleDataGraph.VehicleData = vehicleDataGraphViewModel;
        }

        /// <summary>
        /// Click event handler for the column headers. Sorts the vehicle list ascending by the
        /// clicked column.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void ColumnSortClick(object sender, RoutedEventArgs e)
        {
            // Only one sort key is active at a time. Clicking a column replaces the previous sort
            // and always sorts ascending.
            this.lstVehicles.Items.SortDescriptions.Clear();
            this.lstVehicles.Items.SortDescriptions.Add(
                this.columnSorting.Sort(sender, false, System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoopAddress_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Pushes the occupancy text back to the source so it is validated again against the
            // newly chosen loop.
            this.PrimaryOccupiedTime.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            this.SecondaryOccupiedTime.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            // Every edit handler raises SimulationValid, so state that depends on it is
            // re-evaluated after each change.
            this.ViewModel.NotifyPropertyChanged("SimulationValid");
        }

        /// <summary>
        /// Click event handler for the simulation toggle button.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The routed event arguments</param>
        private void SimulationMode_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.SimulationMode = !this.ViewModel.SimulationMode;
        }

        private void CurrentVehicle_ValueChanged(object sender, SelectionChangedEventArgs e)
        {
            this.ViewModel.NotifyPropertyChanged("SimulationValid");
        }

        private void CurrentVehicle_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.ViewModel.NotifyPropertyChanged("SimulationValid");
        }
    }
}
