/*
 * Edits a list of simulated vehicles for SLD4 detector cards, loads and saves that list as XML
 * .veh files, sends the vehicles to the connected cards through a GspiLibrary DetectorModule, and
 * polls the selected card's IO port states. Vehicles are validated by SimulationValid, taken in
 * reversed view order and given cumulative per-card, per-loop timestamps by TimestampVehicles.
 * They are then either sent once per card by SimulateVehicles, or replayed repeatedly on a
 * BackgroundWorker by BeginSimulation, each timestamp shifted by the card's current event time. IO
 * monitoring runs on a second BackgroundWorker. The volatile shouldRun and shouldSimulate flags
 * let the UI thread stop either loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Xml;
using System.Xml.Serialization;
using GspiLibrary;
using Microsoft.Win32;


namespace Sld4Configurator
{
   public class SimulationViewModel : INotifyPropertyChanged
   {
      public const int NumberOfVehiclesToRetreive = 5;
      /// <summary>
      /// Upper bound on vehicles sharing one card address; SimulationValid rejects a list where any
      /// card exceeds it.
      /// </summary>
      public const int MaxSimulatedVehiclesPerCard = 25;
      /// <summary>
      /// When no device is connected, CardAddresses offers addresses 1 to MaxSlaves + 1, that is 31
      /// entries.
      /// </summary>
      public const int MaxSlaves = 30;
      /// <summary>
      /// Milliseconds added to every simulated timestamp on top of the card's event time, and also
      /// slept at the end of each replay pass in DoSimulations.
      /// </summary>
      public const int TimestampOffset = 1000;

      private const int IOPollingPeriodMS = 200;
      /// <summary>
      /// Volatile because the IO worker thread reads it while the UI thread clears it in
      /// StopMonitorIOPorts.
      /// </summary>
      private volatile bool shouldRun = true;
      /// <summary>
      /// Read by the DoSimulations worker and cleared from the UI thread by StopSimulating.
      /// </summary>
      private volatile bool shouldSimulate = true;
      private bool simulationMode;
      /// <summary>
      /// Written from the IO worker thread and read by bindings, hence volatile.
      /// </summary>
      private volatile bool ioConnectionError;
      private volatile bool vehicleCaptureConnectionError;

      public event PropertyChangedEventHandler PropertyChanged;


      public SimulationViewModel()
      {
         Vehicles = new ObservableCollection<VehicleItemViewModel>();
         // Any add, remove, move or replace in Vehicles re-raises SimulationValid so bound
         // controls re-evaluate it.
         Vehicles.CollectionChanged += (sender, args) =>
         {
            NotifyPropertyChanged("SimulationValid");
         };

         Ports = new ObservableCollection<PortInformationViewModel>();
      }

      public ObservableCollection<VehicleItemViewModel> Vehicles { get; private set; }

      public IEnumerable<byte> CardAddresses
      {
         get
         {
            // Highest card address used by any vehicle, or 0 for an empty list.
            var numCardsInCollection = Vehicles.Any() ? Vehicles.Max(v => v.CardAddress) : 0;

            // When connected, the range covers both the device's card count and the highest
            // address in use, so a loaded file naming card 7 on a 4-card device still lists 1 to
            // 7.
            var maxCard = SharedInfo.SharedBindings.IsConnected
                             ? Math.Max(SharedInfo.NumberOfCards, numCardsInCollection)
                             : MaxSlaves + 1;

            // Bytes, the type of the vehicles' CardAddress, so the combo finds a vehicle's card.
            return Enumerable.Range(1, maxCard).Select(c => (byte)c);
         }
      }

      public LoopId[] LoopIds
      {
         // Enum.GetValues returns every LoopId value, including NotSet, which SimulationValid
         // treats as invalid.
         get { return (LoopId[])Enum.GetValues(typeof(LoopId)); }
      }

      public Direction[] Directions
      {
         get { return (Direction[])Enum.GetValues(typeof(Direction)); }
      }

      public ObservableCollection<PortInformationViewModel> Ports { get; private set; }

      /// <summary>
      /// True only for a non-empty list where every vehicle is Valid, no card has more than
      /// MaxSimulatedVehiclesPerCard vehicles, no card's PrecedingGap total exceeds 30000, and no
      /// vehicle has a card address above SharedInfo.NumberOfCards or an unset loop.
      /// </summary>
      public bool SimulationValid
      {
         get
         {
            if (Vehicles.Any())
            {
               var itemsByCard = Vehicles.GroupBy(v => v.CardAddress);
               return (Vehicles.All(v => v.Valid)) &&
                      (itemsByCard.Max(g => g.Count()) <= MaxSimulatedVehiclesPerCard) &&
                      !itemsByCard.Any(g => g.Sum(v => (long)v.Vehicle.PrecedingGap) > 30000) &&
                      !Vehicles.Any(v => v.CardAddress > SharedInfo.NumberOfCards || v.LoopId == LoopId.NotSet);
            }

            return false;
         }
      }

      public bool SimulationMode
      {
         get { return simulationMode; }

         set
         {
            // Notifies on every assignment, even when the value is unchanged.
            simulationMode = value;
            NotifyPropertyChanged("SimulationMode");
         }
      }

      public bool Monitoring { get; private set; }

      public bool IOConnectionError
      {
         get { return ioConnectionError; }

         set
         {
            ioConnectionError = value;
            NotifyPropertyChanged("IOConnectionError");
         }
      }

      public bool VehicleCaptureConnectionError
      {
         get { return vehicleCaptureConnectionError; }

         set
         {
            vehicleCaptureConnectionError = value;
            NotifyPropertyChanged("VehicleCaptureConnectionError");
         }
      }

      public bool Simulating { get; private set; }

      /// <summary>
      /// Raises the named property and then SimulationValid, unless the name is SimulationValid
      /// itself, which would otherwise be raised twice. The handler is checked again because a
      /// subscriber may detach during the first call. This runs on whichever thread calls it,
      /// including the IO worker through the error and Monitoring setters.
      /// </summary>
      public void NotifyPropertyChanged(string name)
      {
         if (PropertyChanged != null)
         {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
            if (!"SimulationValid".Equals(name) && PropertyChanged != null)
            {
               PropertyChanged(this, new PropertyChangedEventArgs("SimulationValid"));
            } 
         }
      }

      /// <summary>
      /// Shows an open dialog and replaces Vehicles with the file's contents. The list is cleared
      /// before reading, so a file that fails to deserialize leaves it empty and shows the
      /// invalid-file message.
      /// </summary>
      public void LoadVehicles()
      {
         var serializer = new XmlSerializer(typeof(List<SLD4VehicleItem>));

         var dialog = new OpenFileDialog();
         dialog.DefaultExt = ".veh";
         dialog.Filter = string.Format(CultureInfo.CurrentCulture,
                                       "SLD4 Simulation File (*{0})|*{0}",
                                       ".veh");

         dialog.RestoreDirectory = true;

         if (dialog.ShowDialog() == true)
         {
            try
            {
               Vehicles.Clear();
               List<SLD4VehicleItem> items;
               using (Stream stream = dialog.OpenFile())
               {
                  // DTD processing is prohibited and no XmlResolver is set, so DTDs are rejected
                  // and no external resources are fetched while reading.
                  items = (List<SLD4VehicleItem>)serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
               }

               foreach (SLD4VehicleItem item in items)
               {
                  Vehicles.Add(new VehicleItemViewModel(item));
               }

               // The highest card address may have changed with the new list.
               NotifyPropertyChanged("CardAddresses");
            }
            catch (Exception)
            {
               MessageBox.Show(SharedInfo.GetStringResource("loc_InvalidFile"),
                  SharedInfo.GetStringResource("loc_Caption_InvalidFile"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
         }
      }

      /// <summary>
      /// Loads from a known path without a dialog. A missing file is ignored silently and leaves
      /// Vehicles untouched.
      /// </summary>
      public void LoadVehicles(String filePath)
      {
         var serializer = new XmlSerializer(typeof(List<SLD4VehicleItem>));

         if (File.Exists(filePath))
         {
            Vehicles.Clear();

            // The stream is opened outside the try, so an open failure propagates to the caller
            // instead of showing the message; once open, the finally closes it.
            Stream stream = File.OpenRead(filePath);

            try
            {
               var items = (List<SLD4VehicleItem>)serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));

               foreach (SLD4VehicleItem item in items)
               {
                  Vehicles.Add(new VehicleItemViewModel(item));
               }
            }
            catch (Exception)
            {
               MessageBox.Show(SharedInfo.GetStringResource("loc_InvalidFile"),
                  SharedInfo.GetStringResource("loc_Caption_InvalidFile"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            finally
            {
               stream.Close();
            }

            // Raised even after a failed read, unlike the dialog overload.
            NotifyPropertyChanged("CardAddresses");
         }
      }

      /// <summary>
      /// Writes the SLD4VehicleItem behind each entry in collection order, not view order; write
      /// errors are not caught here.
      /// </summary>
      public void SaveVehicles()
      {
         var serializer = new XmlSerializer(typeof(List<SLD4VehicleItem>));

         var dialog = new SaveFileDialog();
         dialog.DefaultExt = ".veh";
         dialog.Filter = string.Format(CultureInfo.CurrentCulture,
            "SLD4 Vehicle File ({0})|*{0}|All Files|*.*",
            ".veh");

       
          dialog.RestoreDirectory = true;

         if (dialog.ShowDialog() == true)
         {
            var items = new List<SLD4VehicleItem>(Vehicles.Select(i => i.Vehicle));
            using (Stream stream = dialog.OpenFile())
            {
               serializer.Serialize(stream, items);
            }
         }
      }

      /// <summary>
      /// Both indexes must be in range; each assignment raises a Replace notification, and equal
      /// indexes leave the list unchanged.
      /// </summary>
      public void SwapItems(int startIndex, int endIndex)
      {
         VehicleItemViewModel item = Vehicles[startIndex];
         Vehicles[startIndex] = Vehicles[endIndex];
         Vehicles[endIndex] = item;
      }

      public VehicleItemViewModel AddItem(int index)
      {
         var item = new VehicleItemViewModel(new SLD4VehicleItem());
         // The new item is returned so the caller can select or edit it.
         Vehicles.Insert(index, item);

         return item;
      }

      public void InsertDuplicate(int index)
      {
         // The clone is inserted at the original's index, so it appears before the original, which
         // moves to index + 1.
         var item = (VehicleItemViewModel)Vehicles[index].Clone();
         Vehicles.Insert(index, item);
      }

      /// <summary>
      /// Sends every vehicle once, card by card. It returns true only when every card succeeded;
      /// otherwise it returns false with unsuccessfulCards holding one newline-terminated card name
      /// per failed card. It throws when the list is invalid, and throws IOException for device
      /// statuses at or above MessageErrors.
      /// </summary>
      public bool SimulateVehicles(out string unsuccessfulCards)
      {
         bool success = true;
         unsuccessfulCards = string.Empty;

         if (!SimulationValid)
         {
            throw new ArgumentException("Simulation Items collection is invalid");
         }

         if (Vehicles.Any(v => (!v.Valid) || (v.LoopId == LoopId.NotSet)))
         {
            throw new ValidationException("One or more vehicles items are invalid");
         }

         ICollectionView view = CollectionViewSource.GetDefaultView(Vehicles);
         // Uses the default view so any UI sorting or filtering applies, then reverses that order.
         // The query stays lazy until TimestampVehicles enumerates it.
         IEnumerable<SLD4VehicleItem> items = view.Cast<VehicleItemViewModel>().Select(v => v.Vehicle).Reverse();

         var detectorModule = new DetectorModule<SLD4ExtensionMessage>(SharedInfo.Gspi);

         Dictionary<byte, IEnumerable<SLD4VehicleItem>> orderedItemsByAddress = TimestampVehicles(items);

         // simulate one card at a time
         foreach (var cardItems in orderedItemsByAddress.ToList())
         {
            try
            {
               var eventTimeAddress = new Item { ExtId = SharedInfo.ConnectedDeviceDetails.EventTimeExtensionId, ItemId = SharedInfo.ConnectedDeviceDetails.EventTimeItemId };
               eventTimeAddress = detectorModule.GetItem(cardItems.Key, eventTimeAddress);
               // The card's event time item is read as a 4-byte big-endian unsigned value.
               uint cardStartTime = BigEndianBitConverter.ToUInt32(eventTimeAddress.Value.ToArray(), 0);

               int detectorNumber = 1;
               foreach (SLD4VehicleItem vi in cardItems.Value)
               {
                  // The sum is formed in ulong so overflow can be detected. For example, start
                  // 4294967000 + timestamp 500 + offset 1000 = 4294968500, which is above
                  // uint.MaxValue and becomes 4294968500 - 4294967295 = 1205. This overwrites
                  // Timestamp on the item the Vehicle property returned.
                  ulong newTimestamp = cardStartTime + vi.Timestamp + TimestampOffset;
                  vi.Timestamp = newTimestamp > uint.MaxValue ? (uint) (newTimestamp - uint.MaxValue) : (uint) newTimestamp;

                  // One vehicle is sent per call. A false result stops sending this card's
                  // remaining vehicles and moves on to the next card.
                  success = detectorModule.SimulateVehicles(cardItems.Key, new[] {vi});
                  if (!success)
                  {
                     break;
                  }
                  detectorNumber++;
               }
            }
            catch (GspiMessageStatusException ex)
            {
               GspiDebug.WriteDebugGspiInterrogationResponseStatus("SimulateClick", ex.Status);

               // Statuses below MessageErrors count as a per-card failure. Any other status aborts the
               // whole run as an IOException.
               if (ex.Status < GspiMessageStatus.MessageErrors) // other write failures may add this in the future
               {
                  success = false;
               }
               else
               {
                  throw new IOException("Could not write item to SLD4 device");
               }
            }

            if (!success)
            {
               // build list of cards that were not simulated successfully
               var failedToSimCard = CardAddressToCardName.Convert(cardItems.Key);
               // The membership check keeps a card from being listed twice.
               if (!unsuccessfulCards.Contains(failedToSimCard + "\n"))
               {
                  unsuccessfulCards += failedToSimCard + "\n";
               }
            }
         }

         return unsuccessfulCards.Length == 0;
      }

      /// <summary>
      /// Starts a repeating simulation on a BackgroundWorker that runs until StopSimulating is
      /// called or a device error ends it. Validation exceptions are thrown synchronously, before
      /// Simulating is set.
      /// </summary>
      public void BeginSimulation(Action<Exception> errorAction)
      {
         if (!SimulationValid)
         {
            throw new ArgumentException("Simulation Items collection is invalid");         
         }

         if (Vehicles.Any(v => (!v.Valid) || (v.LoopId == LoopId.NotSet)))
         {
            throw new ValidationException("One or more vehicles items are invalid");
         }

         shouldSimulate = true;
         Simulating = true;
         NotifyPropertyChanged("Simulating");

         ICollectionView view = CollectionViewSource.GetDefaultView(Vehicles);
         // ToList takes a snapshot on the calling thread, so the worker never enumerates the view
         // or the collection.
         IEnumerable<SLD4VehicleItem> items = view.Cast<VehicleItemViewModel>().Select(v => v.Vehicle).Reverse().ToList();

         var worker = new BackgroundWorker();
         worker.DoWork += DoSimulations;
         // Runs after DoSimulations ends, normally or by exception. It clears Simulating and
         // IsCommunicating, the latter set by DoSimulations, and hands any worker exception to
         // errorAction.
         worker.RunWorkerCompleted += (sender, args) =>
         {
            Simulating = false;
            NotifyPropertyChanged("Simulating");
            SharedInfo.SharedBindings.IsCommunicating = false;

            if (args.Error != null
                && errorAction != null)
            {
               errorAction(args.Error);
            }
         };

         worker.RunWorkerAsync(items);
      }

      /// <summary>
      /// Only requests a stop. DoSimulations notices it after the current send or at the next pass,
      /// and Simulating stays true until the worker completes.
      /// </summary>
      public void StopSimulating()
      {
         shouldSimulate = false;
      }

      /// <summary>
      /// Starts polling only while connected. Each call creates a new worker, and all such workers
      /// share the single shouldRun flag.
      /// </summary>
      public void MonitorIOPorts(Action<Exception> errorAction)
      {
         if (SharedInfo.SharedBindings.IsConnected)
         {
            shouldRun = true;
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += GetIOPortStates;
            worker.ProgressChanged += UpdateIOStates;
            worker.RunWorkerCompleted += (sender, args) =>
            {
               if (args.Error != null
                   && errorAction != null)
               {
                  errorAction(args.Error);
               }
            };

            worker.RunWorkerAsync();
         }
         else
         {
            shouldRun = false;
         }
      }

      public void StopMonitorIOPorts()
      {
         shouldRun = false;
      }

      /// <summary>
      /// Assigns timestamps relative to zero within each card and loop. The first vehicle gets its
      /// own PrecedingGap; each later one gets the previous timestamp plus the previous
      /// PrimaryOccupiedTime plus its own gap. For gaps 500 and 200 with a first occupied time of
      /// 300, that gives 500 and then 1000. Different loops on one card run independently and can
      /// overlap in time.
      /// </summary>
      static Dictionary<byte, IEnumerable<SLD4VehicleItem>> TimestampVehicles(IEnumerable<SLD4VehicleItem> vehicles)
      {
         var itemsByAddress = vehicles.GroupBy(v => v.CardAddress);

         foreach (var itemsByCard in itemsByAddress)
         {
            var itemsByLoop = itemsByCard.GroupBy(g => g.LoopId);
            foreach (var itemsOnLoopId in itemsByLoop)
            {
               SLD4VehicleItem[] items = itemsOnLoopId.ToArray();

               for (int i = 0; i < items.Length; i++)
               {
                  uint timestamp = 0;
                  if (i > 0)
                  {
                     timestamp = items[i - 1].Timestamp + items[i - 1].PrimaryOccupiedTime;
                  }

                  items[i].Timestamp = items[i].PrecedingGap + timestamp;
               }
            }
         }

               // The deferred GroupBy is enumerated again here; keys keep first-appearance order
               // and each value is a lazy view of that card's group.
               return itemsByAddress.ToDictionary(
                  g => g.Key,
                  g => g.Select(v => v));
   }

      /// <summary>
      /// Runs as the worker's ProgressChanged handler. Progress 1 carries port states to merge into
      /// the existing port view models, matched by PortId. Progress 0 carries a new port list that
      /// replaces Ports, and a null list just clears it.
      /// </summary>
      void UpdateIOStates(object sender, ProgressChangedEventArgs args)
      {
         if (args.ProgressPercentage == 1)
         {
            var states = args.UserState as IEnumerable<PortInformation>;
            PortInformation state;
            foreach (PortInformationViewModel port in Ports)
            {
               state = states.SingleOrDefault(s => s.PortId == port.Port.PortId);
               port.UpdateBitsActive(state);
            }
         }
         else if (args.ProgressPercentage == 0)
         {
            Ports.Clear();
            var ports = args.UserState as IEnumerable<PortInformation>;
            if (ports != null)
            {
               foreach (var port in ports)
               {
                  Ports.Add(new PortInformationViewModel { Port = port });
               }
            }
         }
      }

      /// <summary>
      /// IO worker loop. It fetches the port list only when SharedInfo.CardAddress changes, then
      /// polls states with about 100 ms between requests. PortNotOpen cancels and exits, timeouts
      /// and malformed replies are counted by HandleIOError, and any other status is rethrown so
      /// the worker ends and errorAction receives it.
      /// </summary>
      void GetIOPortStates(object sender, DoWorkEventArgs args)
      {
         IOConnectionError = false;
         Monitoring = true;
         NotifyPropertyChanged("Monitoring");
         var worker = (BackgroundWorker) sender;
         var ioModule = new IOModule(SharedInfo.Gspi);

         try
         {
            // A byte can never equal -1, so the first pass always fetches the port list.
            int previousCardAddress = -1;
            PortInformationCollection ports = null;
            int errorCount = 0;
            while (shouldRun)
            {
               try
               {
                  byte cardAddress = SharedInfo.CardAddress;
                  if (cardAddress != previousCardAddress)
                  {
                     ports = ioModule.GetPorts(cardAddress);
                     previousCardAddress = cardAddress;
                     worker.ReportProgress(0, ports.Ports);
                  }

                  PortInformationCollection states = ioModule.GetPortStates(cardAddress, false, false, 0, ports);

                  IOConnectionError = false;
                  // A successful poll resets the consecutive-failure count.
                  errorCount = 0;
                  worker.ReportProgress(1, states.Ports);

                  Thread.Sleep(100);
               }
               catch (GspiMessageStatusException ex)
               {
                  if (ex.Status == GspiMessageStatus.PortNotOpen)
                  {
                     GspiDebug.WriteException("Port not open to receive IO Port State information", ex);
                     args.Cancel = true;
                     break;
                  }
                  if (ex.Status == GspiMessageStatus.Timeout)
                  {
                     HandleIOError("Timeout reading IO Port State information", ex, ref errorCount);
                  }
                  else
                  {
                     throw;
                  }
               }
               catch (GspiDataFormatException ex)
               {
                  HandleIOError("Unexpected message while reading IO Port State information", ex, ref errorCount);
               }
               catch (TimeoutException ex)
               {
                  HandleIOError("Timeout reading IO Port State information", ex, ref errorCount);
               }
            }
         }
         finally
         {
            Monitoring = false;
            NotifyPropertyChanged("Monitoring");
            // A null list makes UpdateIOStates clear Ports once monitoring stops.
            worker.ReportProgress(0, null);
            IOConnectionError = false;
         }
      }

      /// <summary>
      /// The count is checked before it is incremented, so failures 1 to 3 only log and the fourth
      /// consecutive failure sets IOConnectionError.
      /// </summary>
      private void HandleIOError(string message, Exception ex, ref int errorCount)
      {
         GspiDebug.WriteException(message, ex);
         if (errorCount > 2)
         {
            IOConnectionError = true;
         }

         ++errorCount;
      }

      /// <summary>
      /// Worker body for BeginSimulation. All cards' vehicles are flattened into one list ordered
      /// by relative timestamp. Each pass reads every card's event time, then walks the list,
      /// sleeping between timestamps and sending each vehicle with an absolute time. After the pass
      /// it waits before repeating.
      /// </summary>
      private void DoSimulations(object sender, DoWorkEventArgs args)
      {
         SharedInfo.SharedBindings.IsCommunicating = true;

         var items = args.Argument as IEnumerable<SLD4VehicleItem>;

         Dictionary<byte, IEnumerable<SLD4VehicleItem>> orderedItemsByAddress = TimestampVehicles(items);

         // OrderBy is stable, so vehicles with equal timestamps keep their card and input order.
         KeyValuePair<byte, SLD4VehicleItem>[] sortedItems = orderedItemsByAddress.SelectMany(
            g => g.Value.Select(
               v => new KeyValuePair<byte, SLD4VehicleItem>(
                  g.Key,
                  v))).OrderBy(g => g.Value.Timestamp).ToArray();

         var detectorModule = new DetectorModule<SLD4ExtensionMessage>(SharedInfo.Gspi);

         try
         {
            while (shouldSimulate)
            {
               // Rebuilt on every pass, so a card whose event-time read timed out is skipped only
               // for that pass.
               Dictionary<byte, uint> cardStartTimes = new Dictionary<byte, uint>();

               var eventTimeAddress = new Item { ExtId = SharedInfo.ConnectedDeviceDetails.EventTimeExtensionId, ItemId = SharedInfo.ConnectedDeviceDetails.EventTimeItemId };

               foreach (byte cardAddress in orderedItemsByAddress.Keys)
               {
                  try
                  {
                     Item item = detectorModule.GetItem(cardAddress, eventTimeAddress);
                     uint cardStartTime = BigEndianBitConverter.ToUInt32(item.Value.ToArray(), 0);
                     cardStartTimes[cardAddress] = cardStartTime;
                  }
                  catch (GspiMessageStatusException ex)
                  {
                     // Only a timeout is tolerated here; any other status aborts the run through
                     // the outer catch.
                     if (ex.Status != GspiMessageStatus.Timeout)
                     {
                        throw;
                     }
                  }
               }

               uint elapsed = 0;
               foreach (var item in sortedItems)
               {
                  if (cardStartTimes.ContainsKey(item.Key))
                  {
                     // Sleeps the difference between consecutive timestamps. For 500, 500 and 1200
                     // it sleeps 500, then nothing, then 700.
                     uint newElapsed = item.Value.Timestamp;
                     if (newElapsed > elapsed)
                     {
                        Thread.Sleep(TimeSpan.FromMilliseconds(newElapsed - elapsed));
                        elapsed = newElapsed;
                     }

                     ulong newTimestamp = cardStartTimes[item.Key] + item.Value.Timestamp + TimestampOffset;
                     item.Value.Timestamp = newTimestamp > uint.MaxValue ? (uint)(newTimestamp - uint.MaxValue) : (uint)newTimestamp;

                     detectorModule.SimulateVehicles(item.Key, new[] { item.Value });
                     // The relative timestamp is restored so the next pass schedules from the same
                     // values.
                     item.Value.Timestamp = newElapsed;

                     if (!shouldSimulate)
                     {
                        break;
                     }
                  }
               }

               // The last sorted vehicle has the largest timestamp; its occupied times plus the
               // offset are slept before the next pass.
               var overlap = sortedItems[sortedItems.Length - 1].Value;
               Thread.Sleep((int) (overlap.PrimaryOccupiedTime + overlap.SecondaryOccupiedTime) + TimestampOffset);
            }
         }
         catch (GspiMessageStatusException ex)
         {
            GspiDebug.WriteDebugGspiInterrogationResponseStatus("SimulateClick", ex.Status);

            // Statuses below MessageErrors are rethrown as they are, and others become
            // IOException. Either way the worker ends and RunWorkerCompleted passes the exception
            // to errorAction, whereas SimulateVehicles records low statuses as a card failure.
            if (ex.Status < GspiMessageStatus.MessageErrors) // other write failures may add this in the future
            {
               throw;
            }
            else
            {
               throw new IOException("Could not write item to SLD4 device");
            }
         }
      }
   }
}
