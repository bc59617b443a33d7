/*
 * Lets staff set up the receipt and kitchen printers, the cash drawer, the barcode scanner and the
 * customer screen, and save each choice to the local settings as soon as it is made. The
 * constructor copies the saved settings into backing fields, and each property change handler at
 * the bottom writes its value back and saves. Printer search fills Found. The Use and Test
 * commands copy a found printer's connection into the settings, save, and print a sample. The
 * scanner test and detect commands stop the app's live scanner while they hold serial ports, and
 * restart it when they finish or when Back closes the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core.Api;
using Bramemex.Core.Printing;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>
/// Printers, cash drawer, scanner and the customer screen, for the people
/// who do not know what a port is. They choose a printer; they do not
/// type "IP:Port" or "/dev/ttyUSB0" unless they want to.
/// </summary>
public sealed partial class HardwareViewModel : ViewModelBase
{
  private readonly AppServices _app;
  private readonly MainWindowViewModel _shell;
  private readonly ViewModelBase _back;
  /// <summary>
  /// True only inside the constructor; Save returns early while it is set.
  /// </summary>
  private readonly bool _loading;

  public HardwareViewModel(AppServices app, MainWindowViewModel shell, ViewModelBase back)
  {
    _app = app;
    _shell = shell;
    _back = back;
    _loading = true;

    var s = app.Settings;
    // Backing fields are assigned directly, not through the properties, so no change handler runs
    // and nothing is saved while loading.
    _paper = s.Printer.Paper;
    _autoPrint = s.Printer.AutoPrint;
    _kitchenSame = s.Kitchen.SameAsReceipt;
    // An unknown saved key falls back to the first choice. For example, a saved mode "usb" shows
    // as "printer". The fallback is only displayed; it is not written back to the settings.
    _drawerMode = DrawerModes.FirstOrDefault(c => c.Key == s.Drawer.Mode) ?? DrawerModes[0];
    _drawerPort = s.Drawer.SerialPort;
    _drawerPin = DrawerPins.FirstOrDefault(c => c.Key == s.Drawer.Pin.ToString()) ?? DrawerPins[0];
    _openDrawerOnCash = s.Printer.OpenDrawer;
    _scannerMode = ScannerModes.FirstOrDefault(c => c.Key == s.Scanner.Mode) ?? ScannerModes[0];
    _scannerPort = s.Scanner.SerialPort;
    _scannerBaud = s.Scanner.Baud.ToString();
    _displayOn = s.CustomerDisplay.Enabled;
    _welcome = s.CustomerDisplay.Welcome;
    _polePort = s.CustomerDisplay.PolePort;

    // Key "0" is the default entry, and the detected screen names are numbered from 1. With two
    // names the keys are "0", "1" and "2", and these match the integer that OnScreenChanged
    // stores.
    Screens = new[] { new DeviceChoice("0", "The screen that is not the till's") }
      .Concat(app.Customer.ScreenNames().Select((n, i) => new DeviceChoice((i + 1).ToString(), n))).ToList();
    _screen = Screens.FirstOrDefault(c => c.Key == s.CustomerDisplay.Screen.ToString()) ?? Screens[0];

    Ports = HardwareScan.SafePorts();
    // HasFound is computed, so it needs its own change notice whenever the list changes.
    Found.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasFound));

    _loading = false;
    RefreshLabels();
  }

  public ObservableCollection<FoundPrinter> Found { get; } = [];
  public bool HasFound => Found.Count > 0;
  public IReadOnlyList<string> Ports { get; }
  public bool DrawerOnPort => DrawerMode.Key == "serial";
  public bool ScannerOnPort => ScannerMode.Key == "serial";
  public IReadOnlyList<DeviceChoice> Screens { get; }

  /// <summary>The second screen helper, in plain words.</summary>
  public string ScreensText =>
    _app.Customer.ScreenCount > 1
      ? _app.Customer.ScreenCount + " screens are connected."
      : "One screen is connected: the customer window opens as a normal window. Plug in the second monitor and choose it here.";

  // --------- printers ---------

  [ObservableProperty] private bool _searching;
  [ObservableProperty] private string? _findText;
  [ObservableProperty] private string _receiptLabel = "";
  [ObservableProperty] private string _kitchenLabel = "";
  [ObservableProperty] private string? _receiptMessage;
  [ObservableProperty] private string? _kitchenMessage;
  [ObservableProperty] private string? _manualHost;
  [ObservableProperty] private string _manualPort = "9100";
  [ObservableProperty] private string _paper = "business";
  [ObservableProperty] private bool _autoPrint;
  [ObservableProperty] private bool _kitchenSame;

  public IReadOnlyList<string> Papers { get; } = ["business", "thermal_80", "thermal_58"];

  [RelayCommand]
  private async Task FindAsync()
  {
    // Blocks a second search while one is running, so two scans never fill the same list.
    if (Searching) return;
    Searching = true;
    Found.Clear();
    FindText = "Looking for printers installed in Windows, USB/COM ports and printers on this network…";

    try
    {
      // This PC first, then the network.
      foreach (var f in await Task.Run(HardwareScan.Local))
        Found.Add(f);

      // Network results arrive through a callback, and each one is posted to the UI thread because
      // Found is bound to the view.
      await HardwareScan.NetworkAsync(f => Dispatcher.UIThread.Post(() => Found.Add(f)));

      FindText = Found.Count == 0
        ? "No printers found. Switch the printer on, connect its cable (or the same Wi-Fi), install its Windows driver, then Find again."
        : Found.Count + " found. Choose one for receipts and one for kitchen tickets.";
    }
    catch (Exception x)
    {
      FindText = "Search stopped: " + x.Message;
    }
    finally
    {
      // Runs on success and on failure, so the Find button is never left disabled.
      Searching = false;
    }
  }

  [RelayCommand]
  private void AddManual()
  {
    var host = ManualHost?.Trim();
    if (string.IsNullOrEmpty(host)) return;
    // A port that does not parse falls back to 9100. For example, "abc" gives "host:9100".
    var port = int.TryParse(ManualPort, out var p) ? p : 9100;
    // Inserted at index 0 so the manual entry appears at the top of the list.
    Found.Insert(0, new FoundPrinter("network", "Network printer " + host, host + ":" + port,
      new PrinterSettings { Kind = "network", Host = host, Port = port }));
    FindText = "Added. Choose it for receipts or kitchen tickets.";
  }

  private static void Copy(PrinterSettings from, PrinterSettings to)
  {
    // Copies only the connection fields. Paper, AutoPrint and OpenDrawer on the target keep their
    // current values.
    to.Kind = from.Kind; to.Name = from.Name; to.Host = from.Host;
    to.Port = from.Port; to.SerialPort = from.SerialPort; to.Baud = from.Baud;
  }

  [RelayCommand]
  private async Task UseForReceiptAsync(FoundPrinter? f)
  {
    if (f is null) return;
    // Save runs before the test print, so the chosen printer stays stored even if the test fails.
    Copy(f.Target, Settings.Printer);
    Save();
    ReceiptMessage = await TestAsync(_app.Printer(), "Receipt printer");
  }

  [RelayCommand]
  private async Task UseForKitchenAsync(FoundPrinter? f)
  {
    if (f is null) return;
    Copy(f.Target, Settings.Kitchen);
    // Set in the settings and in the bound property so the checkbox agrees. If the property really
    // changes, its handler saves once more.
    Settings.Kitchen.SameAsReceipt = false;
    KitchenSame = false;
    Save();
    KitchenMessage = await TestAsync(_app.KitchenPrinter(), "Kitchen printer (KOT)");
  }

  [RelayCommand]
  private async Task TestReceiptAsync() => ReceiptMessage = await TestAsync(_app.Printer(), "Receipt printer");

  [RelayCommand]
  private async Task TestKitchenAsync() => KitchenMessage = await TestAsync(_app.KitchenPrinter(), "Kitchen printer (KOT)");

  private async Task<string> TestAsync(IReceiptPrinter? printer, string title)
  {
    // A null printer gets a message instead of a print.
    if (printer is null) return "Choose a printer first.";
    var paper = _app.Planner().Paper();
    // A one-line invoice with zero prices and the number "TEST", titled with the printer's role so
    // the printout shows which printer it came from.
    var sample = new PrintableInvoice
    {
      Business = new PrintBusiness { Name = string.IsNullOrEmpty(_app.BusinessName) ? "Bramemex" : _app.BusinessName },
      Layout = new PrintLayout
      {
        Paper = paper,
        Config = new PrintLayoutConfig { InvoiceTitle = title, FooterText = "This printer works.", ShowPaid = false, ShowDue = false },
      },
      Sale = new PrintSale
      {
        Number = "TEST",
        IssuedAt = DateTimeOffset.Now.ToString("o"),
        IsWalkIn = true,
        Lines =
        [
          new PrintLine { ProductName = title + " check", Qty = "1", UnitName = "", UnitPriceIncTax = "0", LineTotal = "0" },
        ],
      },
    };

    try
    {
      // openDrawer: false keeps a test print from also kicking the cash drawer.
      var bytes = EscPosReceipt.Render(sample, openDrawer: false, columns: EscPosReceipt.ColumnsFor(paper));
      await printer.PrintAsync(bytes);
      return "Test page printed.";
    }
    catch (Exception x)
    {
      // Errors come back as text for the page; this method does not rethrow them.
      return "Printing failed: " + x.Message;
    }
  }

  // --------- cash drawer ---------

  [ObservableProperty] private DeviceChoice? _drawerMode;
  [ObservableProperty] private string? _drawerPort;
  [ObservableProperty] private DeviceChoice? _drawerPin;
  [ObservableProperty] private bool _openDrawerOnCash;
  [ObservableProperty] private string? _drawerMessage;

  public IReadOnlyList<DeviceChoice> DrawerModes { get; } =
  [
    new("printer", "Cabled into the receipt printer (most drawers)"),
    new("serial", "Its own USB / COM port"),
    new("none", "No cash drawer"),
  ];

  public IReadOnlyList<DeviceChoice> DrawerPins { get; } = [new("0", "Pin 2 (usual)"), new("1", "Pin 5 (second drawer)")];

  [RelayCommand]
  private async Task TestDrawerAsync()
  {
    // Always tested, whether or not cash sales open it: otherwise a man
    // whose drawer does not fire on cash cannot test it.
    try
    {
      await _app.OpenDrawerAsync();
      DrawerMessage = "Drawer signal sent. If it did not open, try the other pin.";
    }
    catch (Exception x)
    {
      // The raw exception message is shown as it is, with no extra hint.
      DrawerMessage = x.Message;
    }
  }

  // --------- scanner ---------

  [ObservableProperty] private DeviceChoice? _scannerMode;
  [ObservableProperty] private string? _scannerPort;
  [ObservableProperty] private string _scannerBaud = "9600";
  [ObservableProperty] private string? _scanTestText;
  [ObservableProperty] private string? _scannerMessage;

  public IReadOnlyList<DeviceChoice> ScannerModes { get; } =
  [
    new("keyboard", "USB scanner that types (most scanners)"),
    new("serial", "Serial / COM-port scanner"),
  ];

  /// <summary>
  /// The reader opened by the scanner test, or null. Its identity tells the 30-second timer whether
  /// this test is still current.
  /// </summary>
  private SerialScanner? _scanTest;

  [RelayCommand]
  private void TestSerialScanner()
  {
    if (string.IsNullOrWhiteSpace(ScannerPort)) { ScannerMessage = "Choose the scanner's COM port first."; return; }
    // Order matters here: an earlier test reader and the app's scanner both release the port
    // before a new reader opens it.
    StopScanTest();
    _app.StopScanner(); // never two readers on one port

    try
    {
      // This uses the saved baud in Settings.Scanner, which OnScannerBaudChanged keeps in step with the
      // box.
      var scanner = new SerialScanner(ScannerPort, Settings.Scanner.Baud);
      scanner.Scanned += code => Dispatcher.UIThread.Post(() => ScanTestText = code);
      scanner.Open();
      _scanTest = scanner;
      ScannerMessage = "Scan a barcode now…";
      // After 30 seconds the test port is released and the normal scanner comes back, unless a
      // later test (or Back) has already replaced or closed this reader.
      DispatcherTimer.RunOnce(() => { if (_scanTest != scanner) return; StopScanTest(); ScannerMessage = "Test finished."; _app.RestartScanner(); }, TimeSpan.FromSeconds(30));
    }
    catch (Exception x)
    {
      ScannerMessage = "Could not open " + ScannerPort + ": " + x.Message;
      // The app's scanner was stopped above, so it is restarted here when the test port cannot
      // open.
      _app.RestartScanner();
    }
  }

  private void StopScanTest()
  {
    _scanTest?.Dispose();
    _scanTest = null;
  }

  /// <summary>
  /// Counts detect runs, so that a timer from an earlier run can tell it has been replaced. For
  /// example, if Detect is pressed twice, the first timer sees run 1 against 2 and does nothing.
  /// </summary>
  private int _detectRun;

  /// <summary>
  /// Nobody should have to know which port the scanner is on: listen on
  /// every port that is not already taken, and pick up whatever is scanned
  /// first.
  /// </summary>
  [RelayCommand]
  private void DetectScanner()
  {
    StopDetect();
    _app.StopScanner();

    // Ports already given to printers, the drawer or the pole display are not opened. Empty
    // entries here never equal a listed port name.
    var taken = new[] { Settings.Printer.SerialPort, Settings.Kitchen.SerialPort, Settings.Drawer.SerialPort, Settings.CustomerDisplay.PolePort };
    foreach (var port in Ports.Where(p => !taken.Contains(p)))
    {
      try
      {
        var scanner = new SerialScanner(port, Settings.Scanner.Baud);
        // Every open port reports into OnDetected. Only the first scan counts, because detection
        // is cleared after it.
        scanner.Scanned += code => Dispatcher.UIThread.Post(() => OnDetected(port, code));
        scanner.Open();
        // Ports that open are kept so StopDetect, Back or the timeout can dispose all of them.
        _detecting.Add(scanner);
      }
      catch
      {
        // Busy or not there: skip this port.
      }
    }

    // With no port open there is nothing to wait for, so the normal scanner comes back at once.
    if (_detecting.Count == 0) _app.RestartScanner();
    ScannerMessage = "Scan any barcode now. A scanner that types shows the code in the box above; a COM-port scanner is picked up by itself.";
    var run = ++_detectRun;
    DispatcherTimer.RunOnce(() =>
    {
      // If a scan already ended detection, Back closed it, or a later detect replaced it, the
      // timeout does nothing.
      if (_detecting.Count == 0 || run != _detectRun) return;
      StopDetect();
      ScannerMessage = "No COM-port scanner answered. If the code showed in the box, the scanner is ready as it is.";
      _app.RestartScanner();
    }, TimeSpan.FromSeconds(30));
  }

  private void OnDetected(string port, string code)
  {
    // A scan arriving after detection has ended (a later port, or after the timeout) is ignored.
    if (_detecting.Count == 0) return;
    StopDetect();
    ScanTestText = code;
    // Setting ScannerMode and ScannerPort runs their handlers, which save and restart the scanner
    // when the value actually changes.
    ScannerMode = ScannerModes.First(c => c.Key == "serial");
    ScannerPort = port;
    // Restarted here too, for a scanner found on the port that was already saved.
    _app.RestartScanner();
    ScannerMessage = "Found a scanner on " + port + ".";
  }

  private void StopDetect()
  {
    // Disposes every detect reader so each port is released before the app scanner restarts.
    foreach (var scanner in _detecting) scanner.Dispose();
    _detecting.Clear();
  }

  private readonly List<SerialScanner> _detecting = [];

  // --------- customer screen ---------

  [ObservableProperty] private bool _displayOn;
  [ObservableProperty] private DeviceChoice? _screen;
  [ObservableProperty] private string _welcome = "Welcome!";
  [ObservableProperty] private string? _polePort;

  [RelayCommand]
  private void TestDisplay()
  {
    var customer = _app.Customer;
    // Turning the display on through the property runs OnDisplayOnChanged, which saves and applies
    // the customer screen before the sample bill is shown.
    if (!Settings.CustomerDisplay.Enabled) DisplayOn = true;
    // The sample lines add up to the shown total: 240 + 60 = 300.
    customer.ShowBill([new CustomerLine("Sample item", "2", "৳240"), new CustomerLine("Another item", "1", "৳60")], "৳300", _app.BusinessName);
    // Four seconds later the paid view replaces the sample bill on the same customer display.
    DispatcherTimer.RunOnce(() => customer.ShowPaid("৳300", "৳500", "৳200"), TimeSpan.FromSeconds(4));
  }

  // --------- shell ---------

  [RelayCommand]
  private void Back()
  {
    // Both kinds of readers are closed first, so their ports are free when the app scanner
    // reopens.
    StopScanTest();
    StopDetect();
    // The live scanner that a test or detect stopped is back before the page closes.
    _app.RestartScanner();
    _shell.Show(_back);
  }

  // --------- saving ---------

  private LocalSettings Settings => _app.Settings;

  /// <summary>
  /// Every change handler goes through here: it writes the settings and refreshes the two printer
  /// labels.
  /// </summary>
  private void Save()
  {
    if (_loading) return;
    Settings.Save();
    RefreshLabels();
  }

  private void RefreshLabels()
  {
    ReceiptLabel = PrinterFactory.Describe(Settings.Printer);
    // When kitchen shares the receipt printer, its own stored connection is not described.
    KitchenLabel = Settings.Kitchen.SameAsReceipt ? "Same as the receipt printer" : PrinterFactory.Describe(Settings.Kitchen);
  }

  /// <summary>
  /// One paper choice applies to both printers.
  /// </summary>
  partial void OnPaperChanged(string value) { Settings.Printer.Paper = value; Settings.Kitchen.Paper = value; Save(); }
  partial void OnAutoPrintChanged(bool value) { Settings.Printer.AutoPrint = value; Save(); }
  partial void OnKitchenSameChanged(bool value) { Settings.Kitchen.SameAsReceipt = value; Save(); }

  partial void OnDrawerModeChanged(DeviceChoice? value)
  {
    // Assumes a choice is always selected; the key is stored as it is.
    Settings.Drawer.Mode = value!.Key;
    // Notifies the view, which shows the port box only for "serial".
    OnPropertyChanged(nameof(DrawerOnPort));
    Save();
  }

  partial void OnDrawerPortChanged(string? value) { Settings.Drawer.SerialPort = value; Save(); }
  /// <summary>
  /// Key "1" stores pin 1; any other key stores 0.
  /// </summary>
  partial void OnDrawerPinChanged(DeviceChoice? value) { Settings.Drawer.Pin = value!.Key == "1" ? 1 : 0; Save(); }
  partial void OnOpenDrawerOnCashChanged(bool value) { Settings.Printer.OpenDrawer = value; Save(); }

  partial void OnScannerModeChanged(DeviceChoice? value)
  {
    Settings.Scanner.Mode = value!.Key;
    OnPropertyChanged(nameof(ScannerOnPort));
    Save();
    // The live scanner is restarted after each mode, port or baud change so it reads with the new
    // setting.
    _app.RestartScanner();
  }

  partial void OnScannerPortChanged(string? value) { Settings.Scanner.SerialPort = value; Save(); _app.RestartScanner(); }
  /// <summary>
  /// Text that does not parse stores 9600. For example, "96OO" saves 9600 while the box still shows
  /// the typed text.
  /// </summary>
  partial void OnScannerBaudChanged(string value) { Settings.Scanner.Baud = int.TryParse(value, out var b) ? b : 9600; Save(); _app.RestartScanner(); }
  /// <summary>
  /// Apply is skipped while loading, so building the page does not reopen the customer window.
  /// </summary>
  partial void OnDisplayOnChanged(bool value) { Settings.CustomerDisplay.Enabled = value; Save(); if (!_loading) _app.Customer.Apply(); }
  /// <summary>
  /// A key that does not parse stores screen 0, the default entry.
  /// </summary>
  partial void OnScreenChanged(DeviceChoice? value) { Settings.CustomerDisplay.Screen = int.TryParse(value!.Key, out var n) ? n : 0; Save(); if (!_loading) _app.Customer.Apply(); }
  partial void OnWelcomeChanged(string value) { Settings.CustomerDisplay.Welcome = value; Save(); if (!_loading) _app.Customer.Apply(); }
  /// <summary>
  /// Blank or whitespace text is stored as null, meaning no pole display port.
  /// </summary>
  partial void OnPolePortChanged(string? value) { Settings.CustomerDisplay.PolePort = string.IsNullOrWhiteSpace(value) ? null : value; Save(); }
}
