/*
 * Runs as a Windows tray application that polls the foreground window's keyboard layout and Caps
 * Lock state and writes a line to a serial device whenever either changes. The constructor shows
 * the tray icon, tries to connect, and starts a loop that calls HandleCurrentLanguage every 250
 * ms. The device is found by a handshake. Lines the device sends back name a culture, and
 * Port_DataReceived presses Alt+Shift until the foreground layout matches it. The polling task and
 * the serial event handler share the port and cached-state fields.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;


namespace LanguageChangeDetector
{
    class LanguageDetector : ApplicationContext
    {
        NotifyIcon trayIcon;
        CultureInfo _currentLanguage;
        private SerialPort port;
        private bool _capsLock;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, ThrowOnUnmappableChar = false, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        private static extern uint GetKeyboardLayout(uint idThread);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern short GetKeyState(int keyCode);

        public LanguageDetector()
        {
            // Masking with 0xffff keeps both the toggle bit and the pressed bit, so this is true
            // when Caps Lock is toggled on or merely held down.
            _capsLock = (GetKeyState((int)Keys.CapsLock) & 0xffff) != 0;

            trayIcon = new NotifyIcon()
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                ContextMenu = new ContextMenu(new MenuItem[]
                {
                    new MenuItem("Exit", Exit),
                }),
                Visible = true
            };

            trayIcon.BalloonTipClosed += (object sender, EventArgs e) =>
            {
                var senderTrayIcon = (NotifyIcon)sender;
                senderTrayIcon.Visible = false;
                senderTrayIcon.Dispose();
            };
            ConnectToUSB();

            // The loop never ends. ArgumentException is ignored and retried. Any other failure
            // clears the cached language so the next good read is resent, and it closes the port
            // so the next pass reconnects.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        HandleCurrentLanguage();
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (Exception)
                    {
                        _currentLanguage = null;
                        port.Close();
                    }
                    Thread.Sleep(250);
                }
            });
        }

        private static CultureInfo GetCurrentCulture()
        {
            // Passing IntPtr.Zero skips the process id, and the thread id selects that thread's
            // layout. The low 16 bits of the layout are the language identifier, so 0x04090409
            // gives 0x0409 (en-US).
            var keyboardLayout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero));

            var language = (short) keyboardLayout;
            return new CultureInfo(language);
        }

        private void HandleCurrentLanguage()
        {
            // After a reconnect attempt, sending waits for the next pass.
            if (port == null || !port.IsOpen)
            {
                ConnectToUSB();
                Thread.Sleep(1000);
                return;
            }
            var currentCulture = GetCurrentCulture();
            var capsLock = (GetKeyState((int)Keys.CapsLock) & 0xffff) != 0;
            // Nothing is written unless the LCID or the Caps Lock state differs from the last
            // write.
            if (_currentLanguage != null && _currentLanguage.LCID == currentCulture.LCID && _capsLock == capsLock)
            {
                return;
            }
            _currentLanguage = currentCulture;
            _capsLock = capsLock;
            var currentLanguageCode = currentCulture.ThreeLetterISOLanguageName;

            // A Hebrew layout with Caps Lock on sends "blink;" instead of "heb;". The new state is
            // already cached here, so a failed write depends on the loop's catch to clear it.
            if (currentLanguageCode == "heb" && _capsLock)
            {
                port.WriteLine("blink;");
                return;
            }
            port.WriteLine(currentLanguageCode + ";");
        }

        private void ConnectToUSB()
        {
            // Each name gets a fresh 9600 8N1 port with 500 ms timeouts. The first that answers
            // "ok" stays in the field and ends the search. If none answers, the field keeps the
            // last tried closed port, so the caller's IsOpen check retries.
            var ports = SerialPort.GetPortNames();
            foreach (var p in ports)
            {
                port = new SerialPort(p, 9600, Parity.None, 8, StopBits.One);
                port.WriteTimeout = 500;
                port.ReadTimeout = 500;
                try
                {
                    port.Open();
                    if (port.IsOpen)
                    {
                        port.WriteLine("handshake;");
                        // Stripping CR and LF lets the reply match regardless of the device's line
                        // ending.
                        var response = port.ReadLine().Replace("\r", "").Replace("\n", "");
                        if (response == "ok")
                        {
                            port.DataReceived += Port_DataReceived;
                            break;
                        }
                        port.Close();
                    }
                }
                catch (Exception)
                {
                    if (port.IsOpen)
                    {
                        port.Close();
                    }
                }
            }
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!port.IsOpen)
                {
                    return;
                }
                // GetCultureInfo throws on an unknown name, and the empty catch swallows it.
                string receivedCultureString = port.ReadLine().Trim();
                var selectedCulture = CultureInfo.GetCultureInfo(receivedCultureString);
                var currentCulture = GetCurrentCulture();
                var i = 0;
                // "%(+)" is Alt+Shift in SendKeys notation. Presses stop after as many tries as
                // there are installed input languages, and i is reset on giving up, so nothing is
                // resent.
                while (selectedCulture.Name != currentCulture.Name)
                {
                    SendKeys.SendWait("%(+)");
                    i++;
                    if (i >= InputLanguage.InstalledInputLanguages.Count)
                    {
                        i = 0;
                        break;
                    }
                    currentCulture = GetCurrentCulture();
                }

                // A successful switch is reported at once rather than on the next poll.
                if (i > 0) {
                    HandleCurrentLanguage();
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Disposing the icon removes it from the tray. The polling task runs on a thread-pool
        /// thread, which does not keep the process alive after Application.Exit.
        /// </summary>
        private void Exit(object sender, EventArgs e)
        {
            trayIcon.Icon.Dispose();
            trayIcon.Dispose();
            if (port != null && port.IsOpen)
            {
                port.Close();
            }

            // Quit without further ado.
            Application.Exit();
        }
    }
}
