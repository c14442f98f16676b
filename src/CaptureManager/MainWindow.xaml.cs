/*
 * Runs a hidden WPF window with a tray icon that hosts the CaptureManagerUIService over WCF and
 * keeps it tied to the license state. Initialize reads baseAddress and LicenseMode from
 * appSettings and starts background tasks for license expiry and product keys. It then opens a
 * ServiceHost whose binding depends on the address scheme, and for https it first installs
 * certificates and netsh bindings. Windows session messages close the host when the console
 * disconnects and rebuild it when the console reconnects. Closing the window, or license expiry,
 * runs ShutdownService, which removes the user-store certificate, checks the license in and closes
 * the host.
 */
using System;
using System.Reflection;
using System.Windows;
using System.ServiceModel;
using System.Xml;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;
using System.Security.Principal;
using System.ServiceModel.Security;
using System.Drawing;
using Calbevex.BELVIZA.Utilities;
using Calbevex.BELVIZA.Utilities.JWT;
using Calbevex.BELVIZA.Licensing;
using Calbevex.BELVIZA.API;
using Calbevex.BELVIZA.API.Entities;

using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.CodeDom.Compiler;
using System.IdentityModel.Selectors;

using License = Calbevex.BELVIZA.Licensing.License;
using static Calbevex.BELVIZA.Licensing.LicenseMessageServer;

namespace Calbevex.BELVIZA.CaptureManager {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Windows message sent after WTSRegisterSessionNotification when the session state
        /// changes; wParam carries the kind of change.
        /// </summary>
        private const int WM_WTSSESSION_CHANGE = 0x2B1;
        /// <summary>
        /// wParam value for a session connecting to the console; WndProc reopens the service on it.
        /// </summary>
        private const int WTS_CONSOLE_CONNECT = 0x1;
        /// <summary>
        /// wParam value for a session leaving the console; WndProc closes the service on it.
        /// </summary>
        private const int WTS_CONSOLE_DISCONNECT = 0x2;

        /// <summary>
        /// Shared size limit for every binding and reader quota. Initialize replaces it with a
        /// positive maxMessageSize setting before any host is opened.
        /// </summary>
        private static int DefaultMaxMessageSize = 300000;
        /// <summary>
        /// Public static flag polled every two minutes by RefreshProductKeysOnReconnect, which
        /// fetches keys once and clears the flag.
        /// </summary>
        public static bool RefreshProductKeys = false;
        /// <summary>
        /// Replaced with a new instance each time a connection is opened, since a closed
        /// ServiceHost cannot be reopened.
        /// </summary>
        private ServiceHost _serviceHost;
        private CancellationTokenSource _expirationTokenSource;
        private Task _expirationTask;
        private CancellationTokenSource _licenseServerTokenSource;
        private Task _licenseServerHeartBeatTask;
        private CancellationTokenSource _productKeysTokenSource;
        private Task _productKeysTask;
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private string _licenseMode;
        private string _protocol;
        /// <summary>
        /// Set only by ExitWithAnotherProcessStartedMessage so that Closing skips the exit
        /// confirmation.
        /// </summary>
        private bool _silentExit = false;
        private ApplicationType _applicationType = ApplicationType.UIService;
        
        /// <summary>
        /// Builds the window hidden so that it starts in the tray, then runs Initialize. An
        /// AddressAlreadyInUseException from opening the host brings the window forward with an
        /// already-running status. Any other exception only sets the status text.
        /// </summary>
        public MainWindow() {
            try {
                InitializeComponent();

                Loaded += new RoutedEventHandler(this.MainWindow_Loaded);
                this.Closing += MainWindow_Closing;
                this.Closed += MainWindow_Closed;
                this.HideButton.Click += new System.Windows.RoutedEventHandler(this.HideButton_Click);
                this.Topmost = false;
                this.WindowState = WindowState.Normal;
                // The window stays hidden until the tray icon is clicked.
                this.Hide();

                var versionStringList = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');

                VersionBox.Text += " " + string.Join(".", versionStringList, 0, 4);
                CopyrightLbl.Content = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false)).Copyright;
                TrademarkLbl.Content = ((AssemblyTrademarkAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTrademarkAttribute), false)).Trademark;
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                _notifyIcon.Text = Title;

                // Loads the icon from the assembly's embedded WPF resources through a pack URI.
                var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Calbevex.BELVIZA.CaptureManager;component/Person.ico")).Stream;
                _notifyIcon.Icon = new Icon(iconStream);

                _notifyIcon.Visible = true;

                // A click on the tray icon restores the window in front; errors here are ignored
                // so the tray keeps working.
                _notifyIcon.Click += delegate(object sender, EventArgs args) {
                    try {
                        this.Topmost = true;
                        Show();
                        WindowState = WindowState.Normal;
                    } catch(Exception) {
                    }
                };

                // Initialize throws for an https address combined with LicenseMode MA, and that
                // exception reaches the general catch below.
                Initialize();
            } catch(AddressAlreadyInUseException ex) {
                Log.WriteError(ex);
                StatusBox.Text = SR.GetString("ServiceAlreadyRunning");
                this.Topmost = true;
                Show();
                WindowState = WindowState.Normal;
            } catch(Exception ex) {
                Log.WriteError(ex);
                StatusBox.Text = SR.GetString("Error") + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Asks for confirmation unless the exit is silent; answering No cancels the close and
        /// keeps the service running.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e) {
            if(_silentExit) {
                return;
            }

            var result = MessageBox.Show(Strings.ExitConfirmation, "Exit Capture Manager?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);

            if(result == MessageBoxResult.No) {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The session notifications registered in OnSourceInitialized are undone here before the
        /// service is shut down. Errors are logged so that closing can still finish.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e) {
            try {
                var windowHandle = new WindowInteropHelper(this).Handle;
                WindowsMessaging.WTSUnRegisterSessionNotification(windowHandle);
                ShutdownService();
            } catch(Exception ex) {
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// Ends the whole application once the window has closed, since the window is the only
        /// place the service is hosted.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Minimizing sends the window back to the tray instead of leaving it on the taskbar.
        /// </summary>
        protected override void OnStateChanged(EventArgs e) {
            if(WindowState == WindowState.Minimized) {
                this.Hide();
            }
            
            base.OnStateChanged(e);
        }

        private void HideButton_Click(object sender, RoutedEventArgs e) {
            this.Hide();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e) {
        }
        
        /// <summary>
        /// Registration for session notifications waits until here because the window handle exists
        /// only after the source is initialized. The hook routes raw messages to WndProc.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            var windowHandle = new WindowInteropHelper(this).Handle;

            WindowsMessaging.WTSRegisterSessionNotification(windowHandle, 0);

            var source = HwndSource.FromHwnd(windowHandle);
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Reacts only to console connect and disconnect, and returns IntPtr.Zero without setting
        /// handled so that every message still reaches default processing. On connect the protocol
        /// is read again from baseAddress rather than from _protocol, and the matching Open method
        /// builds a new host. Errors are logged and shown in the status box.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            try {
                if(msg == WM_WTSSESSION_CHANGE) {
                    Log.WriteInformation("WM_WTSSESSION_CHANGE");
                    Log.WriteInformation(_serviceHost.State.ToString());

                    switch(wParam.ToInt32()) {
                        case WTS_CONSOLE_DISCONNECT:
                            // Closes only an open host, so repeated disconnect messages do
                            // nothing.
                            if(_serviceHost.State == CommunicationState.Opened) {
                                _serviceHost.Close();
                                Log.WriteInformation("Service closed console.");
                            }
                            break;

                        case WTS_CONSOLE_CONNECT:
                            // Reopens only a host that reached Closed, such as one closed by an
                            // earlier disconnect.
                            if(_serviceHost.State == CommunicationState.Closed) {
                                var protocol = GetProtocolFromAddress();
                                if(protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase)) {
                                    OpenHTTPSConnection();
                                } else if(protocol.Equals("net.tcp", StringComparison.InvariantCultureIgnoreCase)) {
                                    OpenNetTcpConnection();
                                } else if(protocol.Equals("net.pipe", StringComparison.InvariantCultureIgnoreCase)) {
                                    OpenNetPipeConnection();
                                } else {
                                    OpenHTTPConnection();
                                }

                                Log.WriteInformation("Service started console.");

                                StatusBox.Text = SR.GetString("ServiceStarted");
                            }
                            break;
                    }
                }

                return IntPtr.Zero;
            } catch(Exception ex) {
                Log.WriteError(Strings.WndProcError);
                Log.WriteError(ex);

                if(StatusBox != null) {
                    StatusBox.Text = Strings.WndProcError + ex.Message;
                }

                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Loads a certificate file from the given path, using the password that matches the
        /// license mode.
        /// </summary>
        private X509Certificate2 GetCertificate(string certificate) {
            return new X509Certificate2(certificate, GetCertificateKey());
        }

        /// <summary>
        /// LSA refreshes appSettings so that an edited certificatePassword is read, then decrypts
        /// it. MA takes the key from CertificateCrypto. Any other mode returns null.
        /// </summary>
        private string GetCertificateKey() {
            if(_licenseMode.Equals("LSA", StringComparison.InvariantCultureIgnoreCase)) {
                ConfigurationManager.RefreshSection("appSettings");
                return CertificateCryptoPassword.Decrypt(ConfigurationManager.AppSettings["certificatePassword"]);
            } else if(_licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase)) {
                return CertificateCrypto.getKey();
            }

            return null;
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role; the
        /// local-machine stores are touched only then.
        /// </summary>
        private bool Administrator() {
            var wi = WindowsIdentity.GetCurrent();
            var wp = new WindowsPrincipal(wi);

            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Undoes what LoadCerts installs. An administrator also removes the machine My certificate
        /// together with its netsh SSL binding and URL reservation, and removes the root
        /// certificate from the machine Root store. Every caller removes the current-user copy.
        /// Only CryptographicException is caught here; other errors go to the caller.
        /// </summary>
        private void RemoveCerts() {
            X509Certificate2 rootCertificate = null;
            var rootCertificatePath = ConfigurationManager.AppSettings["rootCertificate"];

            if(!String.IsNullOrWhiteSpace(rootCertificatePath)) {
                rootCertificate = GetCertificate(rootCertificatePath);
            }

            // The certificate files are loaded before any store is opened, so an unreadable file
            // or a wrong password stops the method before anything is removed.
            var localCertificate = GetCertificate(ConfigurationManager.AppSettings["certificate"]);
            
            try {
                if(Administrator()) {
                    var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

                    store.Open(OpenFlags.ReadWrite);
                    // The netsh entries are deleted only when the machine certificate is still
                    // present, so they are removed together with it.
                    if(store.Certificates.Contains(localCertificate)) {
                        RemoveCertificateToPortBinding(GetPortFromAddress());
                        RemoveNamespaceForPort(GetPortFromAddress());
                        store.Remove(localCertificate);
                    }
                    store.Close();

                    if(!String.IsNullOrWhiteSpace(rootCertificatePath)) {
                        var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

                        rootStore.Open(OpenFlags.ReadWrite);
                        if(rootStore.Certificates.Contains(rootCertificate)) {
                            rootStore.Remove(rootCertificate);
                        }
                        rootStore.Close();
                    }
                }

                var userStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

                userStore.Open(OpenFlags.ReadWrite);
                if(userStore.Certificates.Contains(localCertificate)) {
                    userStore.Remove(localCertificate);
                }
                userStore.Close();

            } catch(CryptographicException ex) {
                Log.WriteInformation(Strings.CertificateError + ex.Message);
            }
        }

        /// <summary>
        /// Prepares HTTPS for OpenHTTPSConnection. It clears earlier installs, imports the PFX
        /// files with certutil, reserves the URL and binds the certificate to the port, then puts a
        /// copy in the current-user store. Failures are only logged, and OpenHTTPSConnection goes
        /// on to open the host anyway.
        /// </summary>
        private void LoadCerts() {
            try {
                X509Certificate2 rootCertificate = null;
                var rootCertificatePath = ConfigurationManager.AppSettings["rootCertificate"];

                if(!String.IsNullOrWhiteSpace(rootCertificatePath)) {
                    rootCertificate = GetCertificate(rootCertificatePath);
                }

                var localCertificate = GetCertificate(ConfigurationManager.AppSettings["certificate"]);

                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

                store.Open(OpenFlags.ReadWrite);

                // Removes the previous installation first, so each start imports fresh
                // certificates and creates new netsh entries.
                RemoveCerts();
                // Pauses for one second after the removal before the store is checked again.
                Thread.Sleep(1000);

                if(!store.Certificates.Contains(localCertificate)) {
                    // certutil is found in the 32-bit system folder and runs synchronously. The
                    // same Process object is reused for each import with new arguments.
                    var process = new Process();
                    process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "certutil.exe");

                    if(!String.IsNullOrWhiteSpace(rootCertificatePath)) {
                        // The root PFX is imported first, before the local certificate.
                        process.StartInfo.Arguments = string.Format("-p {0} -importPFX {1}", QuoteArgument(GetCertificateKey()), QuoteArgument(rootCertificatePath));
                        process.Start();
                        process.WaitForExit();
                    }

                    process.StartInfo.Arguments = string.Format("-p {0} -importPFX {1}", QuoteArgument(GetCertificateKey()), QuoteArgument(ConfigurationManager.AppSettings["certificate"]));
                    process.Start();
                    process.WaitForExit();

                    // Importing the root PFX can leave the root certificate in the machine My
                    // store, so it is taken out again here.
                    if(!String.IsNullOrWhiteSpace(rootCertificatePath) && store.Certificates.Contains(rootCertificate)) {
                        store.Remove(rootCertificate);
                    }
                }

                store.Close();

                ReserveNamespaceForPort(GetPortFromAddress());
                BindCertificateToPort(GetPortFromAddress(), localCertificate);

                var userStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

                userStore.Open(OpenFlags.ReadWrite);
                // The current-user copy is the client certificate that callers present;
                // ShutdownService removes it again.
                if(!userStore.Certificates.Contains(localCertificate)) {
                    userStore.Add(localCertificate);
                }
                userStore.Close();


            } catch(Exception ex) {
                Log.WriteError("LoadCerts");
                Log.WriteError(Strings.CertificateError + ex.Message);
            }
                        
        }

        /// <summary>
        /// Quotes one value for a Windows command line. Backslashes before a quote are doubled and
        /// the quote is escaped, so a\"b becomes "a\\\"b". Trailing backslashes are doubled so that
        /// the closing quote stays a quote, so C:\dir\ becomes "C:\dir\\". Null gives an empty
        /// quoted argument "".
        /// </summary>
        private static string QuoteArgument(string value) {
            if(value == null) {
                return "\"\"";
            }

            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");

            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Deletes the https URL reservation for every host name on the port. The netsh exit code
        /// is not checked.
        /// </summary>
        private void RemoveNamespaceForPort(string port) {
            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            process.StartInfo.Arguments = string.Format("http delete urlacl url=https://+:{0}/", port);
            process.Start();
            process.WaitForExit();
        }

        private void ReserveNamespaceForPort(string port) {
            //"netsh http add urlacl url=https://+:" & [PortNumber] & "/ sddl=D:(A;;GX;;;S-1-1-0)"
            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            process.StartInfo.Arguments = string.Format("http add urlacl url=https://+:{0}/ sddl=D:(A;;GX;;;S-1-1-0)", port);
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Binds the certificate's thumbprint to all IPv4 addresses on the port under a fixed
        /// application id, with client certificate negotiation turned on so that HTTP.SYS requests
        /// the client certificate. The tripled braces in the format string produce the id wrapped
        /// in single braces.
        /// </summary>
        private void BindCertificateToPort(string port, X509Certificate2 certificate) {
            //https://stackoverflow.com/questions/13324801/what-is-appid-for-wcf-netsh-http-add-sslcert
            //netsh http add sslcert ipport=0.0.0.0:8080 appid={214124cd-d05b-4309-9af9-9caa44b2b74a} certhash=0000000000000000000000000000000000000000
            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            process.StartInfo.Arguments = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}} clientcertnegotiation=enable", port, certificate.Thumbprint, "7c50416c-3d7b-4428-962f-0825dfd1e2e6");
            process.Start();
            process.WaitForExit();
        }
        
        private void RemoveCertificateToPortBinding(string port) {
            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            process.StartInfo.Arguments = string.Format("http delete sslcert ipport=0.0.0.0:{0} ", port);
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Returns the port of baseAddress as a string. A missing port gives the scheme default,
        /// for example 443 for https.
        /// </summary>
        private string GetPortFromAddress() {
            var uri = new Uri(ConfigurationManager.AppSettings["baseAddress"]);

            return Convert.ToString(uri.Port);
        }

        /// <summary>
        /// Returns the scheme of baseAddress, for example "net.tcp"; callers compare it without
        /// regard to case.
        /// </summary>
        private string GetProtocolFromAddress() {
            var uri = new Uri(ConfigurationManager.AppSettings["baseAddress"]);

            return uri.Scheme;
        }

        /// <summary>
        /// Builds the https host. A BasicHttpBinding uses transport security and requires a client
        /// certificate, and each limit is set to DefaultMaxMessageSize.
        /// </summary>
        private void OpenHTTPSConnection() {
            LoadCerts();

            _serviceHost = new ServiceHost(typeof(CaptureManagerUIService), new Uri(ConfigurationManager.AppSettings["baseAddress"]));

            var bind = new BasicHttpBinding();
            bind.MaxReceivedMessageSize = DefaultMaxMessageSize;
            bind.MaxBufferPoolSize = DefaultMaxMessageSize;
            bind.MaxBufferSize = DefaultMaxMessageSize;
            var quotasSoapBinding = new XmlDictionaryReaderQuotas();
            quotasSoapBinding.MaxArrayLength = DefaultMaxMessageSize; // this defines soap:string arrays
            quotasSoapBinding.MaxStringContentLength = DefaultMaxMessageSize;
            quotasSoapBinding.MaxBytesPerRead = DefaultMaxMessageSize;
            quotasSoapBinding.MaxNameTableCharCount = DefaultMaxMessageSize;
            bind.ReaderQuotas = quotasSoapBinding;

            bind.Security.Mode = BasicHttpSecurityMode.Transport;
            bind.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            // Clients present the local certificate, the copy that LoadCerts puts in the current-user store.
            _serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            // Pins clients to one certificate: only the thumbprint of the configured local
            // certificate passes validation.
            _serviceHost.Credentials.ClientCertificate.Authentication.CustomCertificateValidator = new CMX509CertificateValidator(GetCertificate(ConfigurationManager.AppSettings["certificate"]).Thumbprint);
            var ep = _serviceHost.AddServiceEndpoint(typeof(ICaptureManagerUI), bind, "");
            // In MA mode every request also goes through the JWT validation behavior on this
            // endpoint.
            if(_licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase)) {
                ep.Behaviors.Add(new JwtValidationEndpointBehavior());
            }

            ServiceMetadataBehavior mb = new ServiceMetadataBehavior();
            // Metadata is published through HTTPS GET on the base address.
            mb.HttpsGetEnabled = true;
            _serviceHost.Description.Behaviors.Add(mb);

            // Exception details are always put into faults, whether or not a debug behavior was
            // already configured.
            ServiceDebugBehavior sdb = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if(sdb == null) {
                _serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = true });
            } else {
                if(!sdb.IncludeExceptionDetailInFaults) {
                    sdb.IncludeExceptionDetailInFaults = true;
                }
            }

            _serviceHost.Open();
        }

        /// <summary>
        /// Builds the same endpoint as the https path, with no transport security, no certificate
        /// setup and metadata over plain HTTP GET. The JWT behavior still applies in MA mode.
        /// </summary>
        private void OpenHTTPConnection() {
            _serviceHost = new ServiceHost(typeof(CaptureManagerUIService), new Uri(ConfigurationManager.AppSettings["baseAddress"]));

            var bind = new BasicHttpBinding();
            bind.MaxReceivedMessageSize = DefaultMaxMessageSize;
            bind.MaxBufferPoolSize = DefaultMaxMessageSize;
            bind.MaxBufferSize = DefaultMaxMessageSize;
            var quotasSoapBinding = new XmlDictionaryReaderQuotas();
            quotasSoapBinding.MaxArrayLength = DefaultMaxMessageSize; // this defines soap:string arrays
            quotasSoapBinding.MaxStringContentLength = DefaultMaxMessageSize;
            quotasSoapBinding.MaxBytesPerRead = DefaultMaxMessageSize;
            quotasSoapBinding.MaxNameTableCharCount = DefaultMaxMessageSize;
            bind.ReaderQuotas = quotasSoapBinding;
            var ep = _serviceHost.AddServiceEndpoint(typeof(ICaptureManagerUI), bind, "");

            if(_licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase)) {
                ep.Behaviors.Add(new JwtValidationEndpointBehavior());
            }

            ServiceMetadataBehavior mb = new ServiceMetadataBehavior();
            mb.HttpGetEnabled = true;
            _serviceHost.Description.Behaviors.Add(mb);

            ServiceDebugBehavior sdb = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if(sdb == null) {
                _serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = true });
            } else {
                if(!sdb.IncludeExceptionDetailInFaults) {
                    sdb.IncludeExceptionDetailInFaults = true;
                }
            }

            _serviceHost.Open();
        }

        /// <summary>
        /// net.tcp host with the same size limits. It has no JWT behavior, no metadata and no debug
        /// behavior, and MaxBufferSize keeps the binding default.
        /// </summary>
        private void OpenNetTcpConnection() {
            _serviceHost = new ServiceHost(typeof(CaptureManagerUIService), new Uri(ConfigurationManager.AppSettings["baseAddress"]));

            var bind = new NetTcpBinding();
            bind.MaxReceivedMessageSize = DefaultMaxMessageSize;
            bind.MaxBufferPoolSize = DefaultMaxMessageSize;
            var quotasSoapBinding = new XmlDictionaryReaderQuotas();
            quotasSoapBinding.MaxArrayLength = DefaultMaxMessageSize; // this defines soap:string arrays
            quotasSoapBinding.MaxStringContentLength = DefaultMaxMessageSize;
            quotasSoapBinding.MaxBytesPerRead = DefaultMaxMessageSize;
            quotasSoapBinding.MaxNameTableCharCount = DefaultMaxMessageSize;
            bind.ReaderQuotas = quotasSoapBinding;
            _serviceHost.AddServiceEndpoint(typeof(ICaptureManagerUI), bind, "");

            _serviceHost.Open();
        }

        /// <summary>
        /// Named-pipe host with the same size limits and no JWT behavior. Metadata is served
        /// through a separate "mex" endpoint on a named-pipe exchange binding, since there is no
        /// HTTP GET here.
        /// </summary>
        private void OpenNetPipeConnection() {
            _serviceHost = new ServiceHost(typeof(CaptureManagerUIService), new Uri(ConfigurationManager.AppSettings["baseAddress"]));

            var bind = new NetNamedPipeBinding();
            bind.MaxReceivedMessageSize = DefaultMaxMessageSize;
            bind.MaxBufferPoolSize = DefaultMaxMessageSize;
            var quotasSoapBinding = new XmlDictionaryReaderQuotas();
            quotasSoapBinding.MaxArrayLength = DefaultMaxMessageSize; // this defines soap:string arrays
            quotasSoapBinding.MaxStringContentLength = DefaultMaxMessageSize;
            quotasSoapBinding.MaxBytesPerRead = DefaultMaxMessageSize;
            quotasSoapBinding.MaxNameTableCharCount = DefaultMaxMessageSize;
            bind.ReaderQuotas = quotasSoapBinding;
            _serviceHost.AddServiceEndpoint(typeof(ICaptureManagerUI), bind, "");

            ServiceMetadataBehavior mb = new ServiceMetadataBehavior();
            _serviceHost.Description.Behaviors.Add(mb);
            
            Binding mexBinding = MetadataExchangeBindings.CreateMexNamedPipeBinding();
            _serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), mexBinding, "mex");

            ServiceDebugBehavior sdb = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if(sdb == null) {
                _serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = true });
            } else {
                if(!sdb.IncludeExceptionDetailInFaults) {
                    sdb.IncludeExceptionDetailInFaults = true;
                }
            }

            _serviceHost.Open();
        }

        /// <summary>
        /// Brings the service up in a set order. First the configuration is checked, then the
        /// expiry watcher starts, then the message size is set, then license checks and product-key
        /// polling start. The host opens after those, and the license message server starts last.
        /// baseAddress and LicenseMode must both be set, because Equals is called on the values
        /// read from them.
        /// </summary>
        private void Initialize() {
            StatusBox.Text = SR.GetString("Initializing");
            // Lets the UI draw the Initializing status before the slow startup work below.
            Utils.DoEvents();

            _protocol = GetProtocolFromAddress();
            _licenseMode = ConfigurationManager.AppSettings["LicenseMode"];

            if(_protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase) && _licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase)) {
                throw new Exception("Invalid configuration. Mutual Authentication can only be used in http. Verify settings baseAddress and LicenseMode.");
            } else if(_protocol.Equals("http", StringComparison.InvariantCultureIgnoreCase) && _licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase)) {
                // With a plain http address in MA mode the license is not required, so the message
                // server below is not started.
                License.LicenseRequired = false;
            }

            _expirationTokenSource = new CancellationTokenSource();
            var ct = _expirationTokenSource.Token;
            _expirationTask = Task.Factory.StartNew(() => ExpirationCheck(ct), ct);

            int maxMessageSize;
            // A missing or unreadable setting parses to 0, and zero or negative values keep
            // 300000; "500000" gives 500000. This must run before the Open methods read the value.
            Int32.TryParse(ConfigurationManager.AppSettings["maxMessageSize"], out maxMessageSize);
            if(maxMessageSize > 0) {
                DefaultMaxMessageSize = maxMessageSize;
            }

            try {
                var licenseFeature = "CMSERVER";
                // The cache runs CheckLicense for the CMSERVER feature.
                var licenseCache = new LicenseCache(licenseFeature, () => { CheckLicense(licenseFeature); }, 0, 10, true);

                // With caching disabled, the feature check runs once on a background task so that
                // startup is not held up.
                if(!LicenseCache.Enabled) {
                    Task.Factory.StartNew(() => { CheckLicense(licenseFeature); });
                }

                _productKeysTokenSource = new CancellationTokenSource();
                var ctpk = _productKeysTokenSource.Token;
                _productKeysTask = Task.Factory.StartNew(() => GetProductKeys(ctpk), ctpk);

                if(_protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase)) {
                    OpenHTTPSConnection();
                } else if(_protocol.Equals("net.tcp", StringComparison.InvariantCultureIgnoreCase)) {
                    OpenNetTcpConnection();
                } else if(_protocol.Equals("net.pipe", StringComparison.InvariantCultureIgnoreCase)) {
                    OpenNetPipeConnection();
                } else {
                    OpenHTTPConnection();
                }

                if(License.LicenseRequired) {
                    InitializeLicenseServer();
                }

                Log.WriteInformation("Service started.");

                StatusBox.Text = SR.GetString("ServiceStarted");

            } catch(Exception ex) {
                Log.WriteError("Initialize Error");
                Log.WriteError(ex);
                if(StatusBox != null) {
                    // An HTTP.SYS conflict means another process holds the URL, so the app tells
                    // the user and exits instead of staying up without a service.
                    if(ex.Message.Contains("Another application has already registered this URL with HTTP.SYS")) {
                        ExitWithAnotherProcessStartedMessage();
                    } else {
                        StatusBox.Text = "Initialize Error:" + ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the already-running message for five seconds and then closes without the
        /// confirmation prompt. Closed still runs ShutdownService.
        /// </summary>
        private void ExitWithAnotherProcessStartedMessage() {
            // The resource string takes a line break as its {0} argument.
            string message = string.Format(SR.GetString("InitializeErrorAnotherProcessRunning"), Environment.NewLine);
            StatusBox.Text = message;
            Log.WriteError(message);
            Show();
            Thread.Sleep(5000);
            _silentExit = true;
            Close();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Starts the license message server on a background task and a heartbeat that restarts it
        /// whenever it stops answering.
        /// </summary>
        private void InitializeLicenseServer() {
            Task.Factory.StartNew(() => StartLicenseMessageServer(_applicationType));

            _licenseServerTokenSource = new CancellationTokenSource();
            var ctls = _licenseServerTokenSource.Token;
            _licenseServerHeartBeatTask = Task.Factory.StartNew(() => ServerHeartBeatCheck(ctls), ctls);
        }

        /// <summary>
        /// Every 30 seconds pings the named pipe named after the application type. Any reply other
        /// than "ack" starts a new message server. Errors are logged and the loop goes on until the
        /// license expires or the token is cancelled, which is checked only after each sleep.
        /// </summary>
        private void ServerHeartBeatCheck(CancellationToken ctls) {
            while(!License.Expired() && !ctls.IsCancellationRequested) {
                try {
                    Thread.Sleep(30000);

                    string response = NamedPipeAction(_applicationType.ToString(), "ping", null);

                    if(response != "ack") {
                        Task.Factory.StartNew(() => StartLicenseMessageServer(_applicationType));
                        Log.WriteWarning(String.Format("Named pipe {0} not responding. Restarting...", _applicationType.ToString()));
                    }
                } catch(Exception ex) {
                    Log.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// Polls every five seconds until the license expires or the token is cancelled. When
        /// HasRemainingTime(30) turns false it shows one tray warning and notes the time. An hour
        /// later it clears the flag so the warning can appear again, for example at 10:00 and again
        /// on the first check after 11:00. Expiry shuts the service down; cancellation alone does
        /// not.
        /// </summary>
        private void ExpirationCheck(CancellationToken ct) {
            bool notifyLicenseThirtyMinutes = false;
            DateTime timestamp = DateTime.Now;

            while(!License.Expired() && !ct.IsCancellationRequested) {
                if(!notifyLicenseThirtyMinutes && !License.HasRemainingTime(30)) {
                    // The balloon timeout is in milliseconds.
                    _notifyIcon.ShowBalloonTip(30000, Strings.LicenseExpirationTitle, String.Format(Strings.LicenseExpirationDate, License.GetExpireDate().ToString()), System.Windows.Forms.ToolTipIcon.Warning);
                    notifyLicenseThirtyMinutes = true;
                    timestamp = DateTime.Now;
                }

                Thread.Sleep(5000);

                if(DateTime.Now.CompareTo(timestamp.AddHours(1)) > 0) {
                    notifyLicenseThirtyMinutes = false;
                }
            }

            if(License.Expired()) {
                // ShutdownService touches the tray icon and the status box, which belong to the UI thread.
                Dispatcher.Invoke(ShutdownService);
            }
        }

        /// <summary>
        /// Starts the reconnect watcher, then fetches keys in a loop until cancelled. It waits two
        /// minutes between fetches, or CacheIntervalInHours when the license cache is on, so a
        /// value of 12 gives a fetch every twelve hours.
        /// </summary>
        private void GetProductKeys(CancellationToken ctpk) {
            Task.Factory.StartNew(() => RefreshProductKeysOnReconnect(ctpk), ctpk);

            TimeSpan sleepDuration = new TimeSpan(0, 2, 0);
            if(LicenseCache.Enabled) {
                sleepDuration = new TimeSpan(LicenseCache.CacheIntervalInHours, 0, 0);
            }

            while(!ctpk.IsCancellationRequested) {
                GetProductKeys();
                Thread.Sleep(sleepDuration);
            }
        }

        /// <summary>
        /// Every two minutes fetches keys once if the static flag is set, then clears the flag.
        /// </summary>
        private void RefreshProductKeysOnReconnect(CancellationToken ctpk) {
            while(!ctpk.IsCancellationRequested) {
                if(RefreshProductKeys) {
                    GetProductKeys();
                    RefreshProductKeys = false;
                }

                Thread.Sleep(120000);
            }
        }

        /// <summary>
        /// Does nothing once the license has expired. Otherwise it lists the keys one per line and
        /// updates the UI through the dispatcher, since callers run on background threads. A status
        /// left at ServiceNotLicensed by CheckLicense goes back to ServiceStarted once keys arrive.
        /// Errors are only logged.
        /// </summary>
        private void GetProductKeys() {
            if(!License.Expired()) {
                try {
                    StringBuilder productKeys = new StringBuilder();

                    foreach(var receivedKey in License.GetProductKeysInfo()) {
                        productKeys.Append(receivedKey + "\n");
                    }

                    Dispatcher.Invoke(() => {
                        ProductKeys.Text = productKeys.ToString();
                        if(StatusBox != null && StatusBox.Text == Strings.ServiceNotLicensed) {
                            StatusBox.Text = SR.GetString("ServiceStarted");
                        }
                    });


                } catch(Exception ex) {
                    Log.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// Checks the feature and loads product keys. A failed check becomes the ServiceNotLicensed
        /// text, and any exception message becomes the status. The finally block posts that status
        /// to the UI thread at Send priority whether or not the check passed.
        /// </summary>
        private void CheckLicense(string featureID) {
            var status = string.Empty;
            try {
                if(!License.CheckFeatureId(featureID, 10, false)) {
                    throw new Exception(Strings.ServiceNotLicensed);
                }

                GetProductKeys();
                status = SR.GetString("ServiceStarted");
            } catch(Exception ex) {
                Log.WriteError(ex);
                status = ex.Message;
            } finally {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() => {
                    if(StatusBox != null) {
                        StatusBox.Text = status;
                    }
                }));
            }
        }

        /// <summary>
        /// Disposes the tray icon, and for https removes the current-user copy of the local
        /// certificate. The machine-store certificate and netsh entries are left in place. It then
        /// checks the license in and closes the host. The first two steps have their own catch
        /// blocks so that one failure does not skip the rest. Close is not caught here, so its
        /// errors go to the caller.
        /// </summary>
        private void ShutdownService() {
            Log.WriteInformation("Shutting down service");
            try {


                if(_notifyIcon != null) {
                    _notifyIcon.Icon = null;
                    _notifyIcon.Dispose();
                }

                if(_protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase)) {
                    var localCertificate = GetCertificate(ConfigurationManager.AppSettings["certificate"]);

                    var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadWrite);
                    if(store.Certificates.Contains(localCertificate)) {
                        store.Remove(localCertificate);
                    }
                    store.Close();
                }

            } catch(Exception ex) {
                Log.WriteError(ex);
            }

            try {
                License.Checkin();
            } catch(Exception ex) {
                Log.WriteError(ex);
            }

            _serviceHost.Close();
            Log.WriteInformation("Service closed.");

            try {
                // The window may already be torn down during closing, so a failure to set the
                // status is ignored.
                StatusBox.Text = SR.GetString("ServiceStopped");
            } catch(Exception) { }



        }

        /// <summary>
        /// Accepts a client certificate only when its thumbprint equals the one given to the
        /// constructor, with an exact string comparison. The chain of trust is not checked.
        /// </summary>
        public class CMX509CertificateValidator : X509CertificateValidator {
            string thumbPrint;

            /// <summary>
            /// A null thumbprint is rejected here, so Validate can compare without a null check.
            /// </summary>
            public CMX509CertificateValidator(string thumbPrint) {
                if(thumbPrint == null) {
                    Log.WriteInformation("CMX509CertificateValidator:CTOR:No thumbprint provided.");

                    throw new ArgumentNullException("thumbPrint");
                }

                this.thumbPrint = thumbPrint;
            }

            /// <summary>
            /// A missing certificate throws ArgumentNullException and a different thumbprint throws
            /// SecurityTokenValidationException; either one rejects the call. Returning normally
            /// accepts the certificate.
            /// </summary>
            public override void Validate(X509Certificate2 certificate) {
                if(certificate == null) {
                    Log.WriteInformation("CMX509CertificateValidator:Validate:No certificate.");
                    throw new ArgumentNullException("No certificate.");
                }

                if(thumbPrint != certificate.Thumbprint) {
                    Log.WriteInformation("CMX509CertificateValidator:Validate:Thumbprints do not match.");
                    throw new System.IdentityModel.Tokens.SecurityTokenValidationException("Certificate was not issued by a trusted issuer, thumbprints do not match.");
                }
            }
        }
    }
}
