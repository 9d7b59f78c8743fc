/*
 * End-to-end tests of the connection check, login, contract retrieval and release downloads. Each
 * test instance writes a data folder under a fresh temp directory, points the shared
 * CommonMethods.Settings at a DdmServer.exe process it starts on a free loopback port, and kills
 * that process in Dispose. Messages raised through the OnCompleted events of the login, connection
 * and download models go into one list, so tests assert on its last entry. Download tests first
 * log in and pick contract 17 through SelectProduct. They then use AddRelease to place release
 * folders where the server serves them, and search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixdalin.Ddm.Contracts;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Xunit;

namespace Ixdalin.Ddm.Tests
{
    /// <summary>
    /// Connection, login, contracts and downloads against the stand-in DDM server (started here on a free
    /// loopback port) and the BITS stand-in.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// Used both as the product name in customers.xml and as the release subfolder, so
        /// downloads land under DownloadFolderPath/Product/tag.
        /// </summary>
        private const string Product = "ESI[tronic] 2.0";

        /// <summary>
        /// The Guid in "N" format makes the folder unique to each test instance, so runs never
        /// share server data or downloads.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ddm-download-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The server's data/releases/Product folder; AddRelease creates one subfolder per release
        /// tag here.
        /// </summary>
        private readonly string releases;
        /// <summary>
        /// Chosen when the field is initialized, before the constructor body runs, so the settings
        /// URL and the server's command-line prefix use the same port.
        /// </summary>
        private readonly int port = FreePort();
        /// <summary>
        /// Collects every InformationBarModel raised by the subscribed models; tests check Last()
        /// for type, tab and text.
        /// </summary>
        private readonly List<InformationBarModel> messages = new List<InformationBarModel>();
        private readonly MainDto mainModel = new MainDto { History = new DownloadHistory() };
        private Process server;

        public DownloadTests()
        {
            this.releases = Path.Combine(this.folder, "data", "releases", Product);
            Directory.CreateDirectory(Path.Combine(this.folder, "data", "ServiceInfo"));
            File.WriteAllText(Path.Combine(this.folder, "data", "ServiceInfo", "ServiceInfo.txt"), "service information");
            // Customer 1001 holds contracts 17 (NepName PC1, qualifiers K,W) and 18 (qualifier DB)
            // for Product. Customer 2002 has only another product, so a login as 1001 must never
            // bring in 2002's data.
            File.WriteAllText(Path.Combine(this.folder, "data", "customers.xml"), "<Customers>"
                + "<Customer Number='1001' Password='secret'><Product Name='" + Product + "' Guid='{E5}'>"
                + "<Contract Id='17' IKey='0x1A' NepName='PC1' Qualifiers='K,W'/><Contract Id='18' IKey='0x2B' Qualifiers='DB'/></Product></Customer>"
                + "<Customer Number='2002' Password='other'><Product Name='KTS'><Contract Id='30' IKey='0x3C'/></Product></Customer></Customers>");
            // The settings are assigned after Initialize, so these server, folder and proxy values
            // are the ones in effect for the test.
            CommonMethods.Initialize();
            CommonMethods.Settings.DdmServerUrl = "http://127.0.0.1:" + this.port + "/ddm/";
            CommonMethods.Settings.DownloadFolderPath = Path.Combine(this.folder, "downloads");
            CommonMethods.Settings.UseProxy = false;
            // xUnit builds a new instance per test, so each test subscribes its own list exactly
            // once.
            this.mainModel.LoginModel.OnCompleted += this.messages.Add;
            this.mainModel.InternetConnectionModel.OnCompleted += this.messages.Add;
            // Returns only after the server has printed its first line, so every test starts
            // against a listening server.
            this.StartServer();
        }

        /// <summary>
        /// StopServer ignores an already stopped server, so tests that stop it themselves still
        /// dispose cleanly. UseProxy is reset because Settings is shared by all tests.
        /// </summary>
        public void Dispose()
        {
            this.StopServer();
            CommonMethods.Settings.UseProxy = false;
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void ConnectionCheckFollowsTheServer()
        {
            Assert.True(this.mainModel.InternetConnectionModel.CheckInternetConnection());
            Assert.True(this.mainModel.IsInternetConnectionSuccess);
            this.mainModel.InternetConnectionModel.SetInformation();
            Assert.Equal(MessageType.Low, this.messages.Last().Type);
            Assert.Equal("InternetConnection", this.messages.Last().TabName);

            // The same check run after the server is gone must flip IsInternetConnectionSuccess
            // and report a High message.
            this.StopServer();
            this.mainModel.InternetConnectionModel.CheckInternetConnection();
            Assert.False(this.mainModel.IsInternetConnectionSuccess);
            this.mainModel.InternetConnectionModel.SetInformation();
            Assert.Equal(MessageType.High, this.messages.Last().Type);

            // A login that reaches no server says so, not that the password was wrong.
            this.mainModel.LoginModel.CustomerNumber = "1001";
            this.mainModel.LoginModel.Password = "secret";
            // The credentials are the valid ones, so the failure and its message can only come
            // from the unreachable server, not from "Login failed.".
            Assert.False(this.mainModel.LoginModel.Login());
            Assert.Equal("The DDM server is not available.", this.messages.Last().Message);
        }

        [Fact]
        public void ConnectionCheckGoesThroughTheProxySetting()
        {
            // Only the proxy (a forwarder to the server, here) knows the name of the server.
            var seen = new List<string>();
            // Port 0 lets the operating system assign a free port, which is read back from
            // LocalEndpoint below.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // Forward loops until proxy.Stop in the finally block makes AcceptTcpClient throw,
            // which ends the background task.
            Task.Run(() => this.Forward(proxy, seen));
            try
            {
                // The .test top-level domain is reserved and never resolves, so the direct check
                // below must fail.
                CommonMethods.Settings.DdmServerUrl = "http://ddm.test:" + this.port + "/ddm/";
                Assert.False(this.mainModel.InternetConnectionModel.CheckInternetConnection());

                CommonMethods.Settings.UseProxy = true;
                CommonMethods.Settings.ProxyHost = "127.0.0.1";
                CommonMethods.Settings.ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
                Assert.True(this.mainModel.InternetConnectionModel.CheckInternetConnection());
                // Exactly one request reached the proxy, and it carried the absolute URL, proving
                // the check used the proxy setting.
                Assert.Equal(new[] { "http://ddm.test:" + this.port + "/ddm/ping" }, seen);
            }
            finally
            {
                proxy.Stop();
            }
        }

        [Fact]
        public void LoginAcceptsTheRightPasswordOnly()
        {
            this.mainModel.LoginModel.CustomerNumber = "1001";
            this.mainModel.LoginModel.Password = "wrong";
            Assert.False(this.mainModel.LoginModel.Login());
            Assert.False(this.mainModel.IsLoginSuccess);
            Assert.Equal("Login failed.", this.messages.Last().Message);

            // A correct password after a wrong one succeeds, so a failed attempt does not block
            // later logins.
            this.Login();
            Assert.True(this.mainModel.IsLoginSuccess);
            Assert.Equal(MessageType.Low, this.messages.Last().Type);
            Assert.Equal("Login", this.messages.Last().TabName);
            // A successful login also copies the server's ServiceInfo.txt into
            // DownloadFolderPath/Service-Info.
            Assert.Equal("service information", File.ReadAllText(Path.Combine(CommonMethods.Settings.DownloadFolderPath, "Service-Info", "ServiceInfo.txt")));
            Assert.True(this.mainModel.LoginModel.IsServiceInfoUpdated);
        }

        [Fact]
        public void ALoginOnTheLoginTabShowsTheServiceInformationAndFetchesTheContracts()
        {
            var shown = new List<bool>();
            // The last argument is the callback the view model calls with the service-information
            // result; the test expects exactly one call with true.
            var login = new ViewModel.Ui.LoginViewModel(this.mainModel, new ContractInfo { MainModel = this.mainModel }, System.Threading.CancellationToken.None, shown.Add);
            this.mainModel.LoginModel.CustomerNumber = "1001";
            this.mainModel.LoginModel.Password = "secret";
            login.TestLoginCommand.Execute(null);

            // LoginTask is static and runs the login plus the contract fetch; the wait allows 15
            // seconds.
            Assert.True(ViewModel.Ui.LoginViewModel.LoginTask.Wait(15000));
            Assert.Equal(new[] { true }, shown);
            Assert.Equal(Product, Assert.Single(this.mainModel.Products).Name);
        }

        [Fact]
        public void TheCustomersProductsAndContractsArriveOncePerLogin()
        {
            this.Login();
            var contracts = new ContractInfo { MainModel = this.mainModel, DefaultMessage = "Select" };
            contracts.OnCompleted += this.messages.Add;
            Assert.True(contracts.GetContracts());

            var product = Assert.Single(this.mainModel.Products);
            Assert.Equal(Product, product.Name);
            // A "0" entry is placed ahead of the server's contracts 17 and 18.
            Assert.Equal(new[] { "0", "17", "18" }, product.Contracts.Select(item => item.ContractId));
            // The "0" entry's qualifiers combine both contracts: K,W from 17 followed by DB from
            // 18.
            Assert.Equal(new[] { "K", "W", "DB" }, product.Contracts[0].ContractedProduct.Qualifiers);
            Assert.Equal("0x1A", product.Contracts[1].IKey);
            Assert.Equal("PC1", product.Contracts[1].NepName);
            // The "0" entry is selected by default, and DefaultMessage is the message reported.
            Assert.Same(product.Contracts[0], product.SelectedContract);
            Assert.Equal("Select", this.messages.Last().Message);

            // Fetched once per login: a second call keeps the products.
            this.mainModel.Products.Clear();
            Assert.True(contracts.GetContracts());
            Assert.Empty(this.mainModel.Products);
            this.Login();
            Assert.True(contracts.GetContracts());
            Assert.Single(this.mainModel.Products);
        }

        [Fact]
        public async Task AReleaseOfTwoFilesIsDownloadedAndValidated()
        {
            // No release.xml is written, so the release consists of just a0.bin and a1.bin.
            this.AddRelease("1.0.0.0", null, "first file", "second file");
            var manager = this.SelectProduct();

            // The result counts new releases found; the one release gives 1.
            Assert.Equal(1, await manager.SearchAndDownloadUpdates());

            string releaseFolder = Path.Combine(CommonMethods.Settings.DownloadFolderPath, Product, "1.0.0.0");
            Assert.Equal("first file", File.ReadAllText(Path.Combine(releaseFolder, "a0.bin")));
            Assert.Equal("second file", File.ReadAllText(Path.Combine(releaseFolder, "a1.bin")));
            // No BITS temporary files (BIT*.tmp) may remain once the release is complete.
            Assert.Empty(Directory.GetFiles(releaseFolder, "BIT*.tmp"));
            // The outcome is read back from the history file on disk, not from memory, to prove it
            // was saved.
            var saved = CommonMethods.Deserialize<DownloadHistory>(CommonMethods.Settings.DownloadHistoryFilePath);
            var release = Assert.Single(saved.CompletedDownloads);
            Assert.Equal(ReleaseState.VerificationCompleted, release.ReleaseState);
            Assert.Equal(CommonMethods.Settings.DownloadFolderPath, release.DownloadDestination);
            Assert.True(saved.DownloadCompleted);
            Assert.Equal(Product, saved.SelectedProducts.Single().ProductName);
            Assert.Equal(1, this.mainModel.NoOfInstallableUpdates);
            Assert.Empty(manager.ActiveDownloads);

            // A validated release is not new any more.
            Assert.Equal(0, await manager.SearchAndDownloadUpdates());
        }

        [Fact]
        public async Task AFileWithAWrongChecksumIsRecordedAsFailed()
        {
            // The release.xml declares a checksum for a0.bin that its content does not match.
            this.AddRelease("2.0.0.0", "<Release><File Name='a0.bin' Checksum='00'/></Release>", "content");
            var manager = this.SelectProduct();

            Assert.Equal(1, await manager.SearchAndDownloadUpdates());

            var saved = CommonMethods.Deserialize<DownloadHistory>(CommonMethods.Settings.DownloadHistoryFilePath);
            Assert.Equal(ReleaseState.ChecksumFailed, saved.CompletedDownloads.Single().ReleaseState);
            Assert.Equal(MessageType.High, this.messages.Last().Type);
            Assert.Equal(0, this.mainModel.NoOfInstallableUpdates);
        }

        [Fact]
        public async Task ADownloadIsCancelled()
        {
            // One file of 1 << 16 = 65536 bytes, so the transfer is still running when the cancel
            // arrives.
            this.AddRelease("3.0.0.0", null, new string('x', 1 << 16));
            var manager = this.SelectProduct();
            // The cancel request reaches DelegateUpdateScreen, which a UI would use to show a
            // confirmation; here it cancels at once.
            this.mainModel.DelegateUpdateScreen = (product, downloader, screen) => ((DownloadManager)downloader).CancelDownload(product);

            Task download;
            BitsJobWrapper release;
            lock (manager.SyncRoot)
            {
                // Holding the lock keeps the download from ending before the cancel.
                download = manager.DownloadUpdates(manager.SearchUpdates());
                release = manager.ActiveDownloads.Single();
                manager.RequestCancel(Product);
            }

            // Awaited only after the lock is released, so the download can finish its cancelled
            // path.
            await download;

            Assert.Equal(ReleaseState.Cancelled, CommonMethods.Deserialize<DownloadHistory>(CommonMethods.Settings.DownloadHistoryFilePath).CompletedDownloads.Single().ReleaseState);
            // A cancelled release leaves no files in its folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(CommonMethods.Settings.DownloadFolderPath, Product, "3.0.0.0")));
            // The BITS job itself is removed, not only the history entry.
            Assert.False(new SharpBits.Base.BitsManager().EnumJobs().ContainsKey(release.JobId));
            Assert.Equal(MessageType.Medium, this.messages.Last().Type);
        }

        [Fact]
        public void OnlyReleasesNotDownloadedAndValidatedAreNew()
        {
            // The manager is a singleton shared by all tests, so MainModel is rebound to this
            // test's model.
            var manager = DownloadManager.GetInstance();
            manager.MainModel = this.mainModel;
            foreach (var state in new[] { ReleaseState.VerificationCompleted, ReleaseState.Installed, ReleaseState.ChecksumFailed, ReleaseState.Cancelled })
            {
                // The tags combine "1.0." with the enum name, e.g. "1.0.Installed", so each state
                // gets its own release.
                this.mainModel.History.CompletedDownloads.Add(new BitsJobWrapper { ProductName = Product, ReleaseTag = "1.0." + state, ReleaseState = state });
            }

            Func<string, string, bool> isNew = (product, tag) => manager.IsNewRelease(new BitsJobWrapper { ProductName = product, ReleaseTag = tag });
            Assert.False(isNew(Product, "1.0." + ReleaseState.VerificationCompleted));
            Assert.False(isNew(Product, "1.0." + ReleaseState.Installed));
            // Failed and cancelled releases count as new again, and a tag matches only within the
            // same product, as the KTS case shows.
            Assert.True(isNew(Product, "1.0." + ReleaseState.ChecksumFailed));
            Assert.True(isNew(Product, "1.0." + ReleaseState.Cancelled));
            Assert.True(isNew("KTS", "1.0." + ReleaseState.VerificationCompleted));
        }

        [Fact]
        public void SelectArchiveChecksTheArchivesOfTheQualifiers()
        {
            var product = new ProductInfoDto { SelectedArchivals = new[] { "K", "W", "SIS", "DB" }.Select(item => new ArchivalInfoDto { Qualifier = item }).ToList() };

            // "k" still matches qualifier K, so qualifier matching ignores case; the method
            // returns the same product instance.
            Assert.Same(product, new EsiContract(this.mainModel).SelectArchive(product, new List<string> { "k", "DB" }));

            // K and DB are checked and enabled; W and SIS, which were not passed, are unchecked
            // and disabled.
            Assert.Equal(new[] { true, false, false, true }, product.SelectedArchivals.Select(item => item.IsChecked));
            Assert.Equal(new[] { true, false, false, true }, product.SelectedArchivals.Select(item => item.IsEnabled));
        }

        /// <summary>
        /// Binds to port 0, reads the assigned port and releases it for the server to take.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A proxy that forwards each GET request to the stand-in server.
        /// </summary>
        private void Forward(TcpListener proxy, List<string> seen)
        {
            while (true)
            {
                using (var client = proxy.AcceptTcpClient())
                using (var target = new TcpClient("127.0.0.1", this.port))
                {
                    var head = new StringBuilder();
                    // Reads one byte at a time until the blank line that ends the headers. Only
                    // headers are forwarded, so GET requests without a body are all this handles.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        head.Append((char)client.GetStream().ReadByte());
                    }

                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var request = lines[0].Split(' ');
                    seen.Add(request[1]);
                    // Drops Host and the connection-control headers; fixed values for these are
                    // written below.
                    var headers = lines.Skip(1).Where(line => !Regex.IsMatch(line, "^(Host|Connection|Proxy-Connection|Keep-Alive):", RegexOptions.IgnoreCase));
                    // Rewrites the target to its path, e.g. /ddm/ping, and sets Host to the real
                    // server. Connection: close makes the server close after its reply, so the
                    // CopyTo below can end.
                    byte[] forwarded = Encoding.ASCII.GetBytes(request[0] + " " + new Uri(request[1]).PathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1:" + this.port + "\r\nConnection: close\r\n" + string.Join(string.Empty, headers.Select(line => line + "\r\n")) + "\r\n");
                    target.GetStream().Write(forwarded, 0, forwarded.Length);
                    target.GetStream().CopyTo(client.GetStream());
                }
            }
        }

        /// <summary>
        /// Logs in as customer 1001, whose data the constructor wrote.
        /// </summary>
        private void Login()
        {
            this.mainModel.LoginModel.CustomerNumber = "1001";
            this.mainModel.LoginModel.Password = "secret";
            Assert.True(this.mainModel.LoginModel.Login());
        }

        private DownloadManager SelectProduct()
        {
            this.Login();
            var contracts = new ContractInfo { MainModel = this.mainModel };
            Assert.True(contracts.GetContracts());
            this.mainModel.Products[0].IsSelected = true;
            // Index 1 is contract 17, because index 0 is the "0" entry that GetContracts places
            // first.
            this.mainModel.Products[0].SelectedContract = this.mainModel.Products[0].Contracts[1];
            var manager = DownloadManager.GetInstance();
            manager.MainModel = this.mainModel;
            // Removing first keeps this list subscribed only once to the singleton's event, even
            // if SelectProduct runs twice in one test.
            manager.OnCompleted -= this.messages.Add;
            manager.OnCompleted += this.messages.Add;
            manager.InitializeBitsManager();
            return manager;
        }

        /// <summary>
        /// Release files are named a0.bin, a1.bin and so on, in the order of contents.
        /// </summary>
        private void AddRelease(string tag, string description, params string[] contents)
        {
            string releaseFolder = Path.Combine(this.releases, tag);
            Directory.CreateDirectory(releaseFolder);
            if (description != null)
            {
                // release.xml is written only when a description is given; otherwise the release
                // has no description file.
                File.WriteAllText(Path.Combine(releaseFolder, "release.xml"), description);
            }

            for (int i = 0; i < contents.Length; i++)
            {
                File.WriteAllText(Path.Combine(releaseFolder, "a" + i + ".bin"), contents[i]);
            }
        }

        private void StartServer()
        {
            // DdmServer.exe is expected next to the test assembly.
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DdmServer.exe");
            // Under Mono, the server executable is launched through the mono command with the
            // program path as its first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // The server receives the data folder and the URL prefix to listen on, both quoted.
            this.server = Process.Start(new ProcessStartInfo(mono ? "mono" : program, (mono ? "\"" + program + "\" " : string.Empty) + "\"" + Path.Combine(this.folder, "data") + "\" http://127.0.0.1:" + this.port + "/ddm/")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line, which must start with "Listening".
            Assert.StartsWith("Listening", this.server.StandardOutput.ReadLine());
            var output = this.server.StandardOutput;
            // Keeps reading the rest of standard output so the server never blocks on a full
            // output pipe.
            Task.Run(() => output.ReadToEnd());
        }

        private void StopServer()
        {
            if (this.server != null)
            {
                // WaitForExit after Kill makes sure the process has ended before Dispose deletes
                // its data folder.
                this.server.Kill();
                this.server.WaitForExit();
                this.server = null;
            }
        }
    }
}
