/*
 * Talks over HTTP to a local connector service to list attached controllers and to program,
 * upgrade or put them into DFU mode. While the page is loaded, a background loop long-polls the
 * connector and merges each reply into the child PhysicalController nodes. Unloading cancels the
 * loop's token, and loading again swaps in a new source. Program, Upgrade and EnableDFU each start
 * the connector, send their requests in order, and report progress through Message. Replies are
 * read as XML whose root Message attribute is the text shown, and success is judged by HTTP 200
 * alone.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Xml.Linq;
using CommunityToolkit.HighPerformance;
using global::Scripting.DeviceDrivers;
using Microsoft.Extensions.ObjectPool;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using RestSharp;

namespace BelroTra.ViewModels.MetaCompiler
{
    internal class Programmer : SectionNode<PhysicalController>, IEditorNode, IDisposable
    {
        /// <summary>
        /// The source exists from construction, so OnLoaded can take its token at once.
        /// </summary>
        public Programmer(SecondaryEditorContainer parent) : base(parent, MyTitle)
        {
            tokenSource_ = new CancellationTokenSource();
        }

        /// <summary>
        /// A cancelled source cannot be reset, so a page loaded again after an unload gets a new
        /// one before polling starts. The returned task is not awaited, and the loop runs on its
        /// own until its token is cancelled.
        /// </summary>
        protected override void OnLoaded(SolutionDocument? solution)
        {
            base.OnLoaded(solution);
            if (tokenSource_.IsCancellationRequested)
            {
                tokenSource_.Dispose();
                tokenSource_ = new CancellationTokenSource();
            }
            StartEnumerationTask(tokenSource_.Token);
        }

        protected override void OnUnloaded(SolutionDocument? solution)
        {
            base.OnUnloaded(solution);
            // Cancelling stops the polling loop at its next check or delay. The source is replaced
            // when the page is loaded again, so polling restarts with a fresh token.
            tokenSource_.Cancel();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeat calls return early through disposed_. The source is cancelled before it is
        /// disposed, so a running poll loop sees the cancellation. The flag argument is ignored, so
        /// the finalizer takes the same path.
        /// </summary>
        private void Dispose(bool _)
        {
            if (disposed_)
                return;

            if (!tokenSource_.IsCancellationRequested)
                tokenSource_.Cancel();

            tokenSource_.Dispose();

            disposed_ = true;
        }

        ~Programmer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Setting equal text raises no PropertyChanged.
        /// </summary>
        public string? Message
        {
            get => message_;
            private set
            {
                if (value == message_)
                    return;

                message_ = value;
                RaisePropertyChanged(nameof(Message));
            }
        }

        /// <summary>
        /// Runs halt, then one upload per channel, then restart, and for generic models a hard
        /// refresh. The first reply that is not HTTP 200 stops the sequence and leaves its message
        /// shown. Otherwise the final Message is the reply text of the restart, or of the refresh
        /// when one runs.
        /// </summary>
        public async Task Program(PhysicalController physicalController, ControllerBinary binary)
        {
            using var restClient = await CreateRestClientAsync();
            if (restClient is null)
            {
                Message = "Cannot connect to Connector";
                return;
            }

            Message = "Halting controller...";
            var request = new RestRequest($"api/halt/{physicalController.UniqueID}");
            request.RequestFormat = DataFormat.None;
            if (!ParseResponse(await restClient.ExecuteAsync(request), out var message))
            {
                Message = message;
                return;
            }

            Message = "Programming...";
            // Channels run from 1 through NumberChannels inclusive. With NumberChannels of 0
            // nothing is uploaded, and the sequence goes straight to restart.
            for (var channel = 1; channel <= binary.NumberChannels; channel++)
            {
                request = new RestRequest($"api/program/{physicalController.UniqueID}/{channel}", Method.Post);
                request.RequestFormat = DataFormat.None;
                // Each channel image is copied to an array and sent as the raw request body with
                // an octet-stream content type.
                request.AddParameter("application/octet-stream", binary.GetChannelImage(channel).ToArray(),
                    ParameterType.RequestBody);

                if (!ParseResponse(await restClient.ExecuteAsync(request), out message))
                {
                    Message = message;
                    return;
                }
            }

            Message = "Restarting controller...";
            request = new RestRequest($"api/restart/{physicalController.UniqueID}");
            request.RequestFormat = DataFormat.None;
            if (!ParseResponse(await restClient.ExecuteAsync(request), out message))
            {
                Message = message;
                return;
            }

            // The refresh status is not checked, and its message is shown either way.
            if (physicalController.IsGenericModel)
            {
                Message = "Refreshing model...";
                request = new RestRequest($"api/hardrefresh/{physicalController.UniqueID}");
                request.RequestFormat = DataFormat.None;
                ParseResponse(await restClient.ExecuteAsync(request), out message);
                Message = message;
            }
            else
            {
                Message = message;
            }
        }

        /// <summary>
        /// A single POST with the whole firmware image as the body. The reply's message is shown
        /// whatever its status.
        /// </summary>
        public async Task Upgrade(PhysicalController physicalController, byte[] binary)
        {
            using var restClient = await CreateRestClientAsync();
            if (restClient is null)
            {
                Message = "Cannot connect to Connector";
                return;
            }

            Message = "Upgrading firmware...";
            var request = new RestRequest($"api/upgrade/{physicalController.UniqueID}", Method.Post);
            request.RequestFormat = DataFormat.None;
            request.AddParameter("application/octet-stream", binary, ParameterType.RequestBody);

            ParseResponse(await restClient.ExecuteAsync(request), out var message);
            Message = message;
        }

        public async Task EnableDFU(PhysicalController physicalController)
        {
            using var restClient = await CreateRestClientAsync();
            if (restClient is null)
            {
                Message = "Cannot connect to Connector";
                return;
            }

            Message = "Enabling DFU...";
            var request = new RestRequest($"api/enable_dfu/{physicalController.UniqueID}");
            request.RequestFormat = DataFormat.None;
            ParseResponse(await restClient.ExecuteAsync(request), out var message);

            Message = message;
        }

        private static bool ParseResponse(RestResponse response, out string message)
        {
            return ParseResponse(response, out message, out _);
        }

        /// <summary>
        /// Success depends only on the status code, so a 200 with no body still returns true with
        /// "Unknown response". A body is parsed as XML: the root's Message attribute becomes the
        /// text, falling back to "Unknown response", and the first child element becomes content. A
        /// body that is not XML makes XElement.Parse throw, and that exception reaches the caller.
        /// </summary>
        private static bool ParseResponse(RestResponse response, out string message, out XElement? content)
        {
            if (response.Content is null)
            {
                message = "Unknown response";
                content = null;
            }
            else
            {
                var root = XElement.Parse(response.Content);
                message = root.Attribute("Message")?.Value ?? "Unknown response";
                content = root.Elements().FirstOrDefault();
            }

            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Set after two consecutive failed poll rounds, and cleared by the next good reply.
        /// </summary>
        public bool EnumerationError
        {
            get => enumerationError_;
            private set
            {
                if (value == enumerationError_)
                    return;

                enumerationError_ = value;
                RaisePropertyChanged(nameof(EnumerationError));
            }
        }

        /// <summary>
        /// Long-polls the connector. The first request fetches the full list, and each later
        /// request passes back the Update counter from the previous reply. An empty reply drops the
        /// client and counts as a failure. Any failure starts a retry after a delay.
        /// </summary>
        private async Task StartEnumerationTask(CancellationToken ct)
        {
            // Counts consecutive failed rounds. It drives the retry delay and EnumerationError,
            // and it returns to zero after each good reply.
            var errors = 0;
            while (true)
            {
                RestClient? restClient = null;

                try
                {
                    // Waits for the connector, retrying every 2 seconds until a client comes back
                    // or the token is cancelled.
                    while (true)
                    {
                        if (ct.IsCancellationRequested)
                            return;

                        restClient = await CreateRestClientAsync(ct);
                        if (restClient is not null)
                            break;

                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                    }

                    // Null until the first reply arrives. After that, a reply with Update="7"
                    // makes the next request api/get_controllers/update/7.
                    int? update = null;
                    while (true)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            restClient.Dispose();
                            return;
                        }

                        var request = new RestRequest(update.HasValue ? $"api/get_controllers/update/{update}" : "api/get_controllers", Method.Get);
                        request.RequestFormat = DataFormat.Xml;
                        var response = await restClient.ExecuteAsync(request, ct);
                        // RestSharp returns a transport failure (a refused connection) instead of
                        // throwing it; it is a failure, retried after a delay.
                        if (response.ErrorException is not null)
                            throw response.ErrorException;

                        // The break leaves the try normally, so the round reaches the retry delay
                        // below just as a thrown failure does.
                        if (response.Content is null)
                        {
                            restClient.Dispose();
                            break;
                        }
                        else
                        {
                            // A missing Controllers element, a missing Update attribute or a
                            // non-numeric Update throws here, which makes the round a failure.
                            var controllers = XElement.Parse(response.Content).Element("Controllers");

                            update = int.Parse(controllers.Attribute("Update").Value);
                            UpdatePhysicalControllers(controllers.Elements("Controller"));
                        }

                        errors = 0;
                        EnumerationError = false;
                    }
                }
                catch
                {
                    // Every way out of the polling loop but cancellation is a failure.
                }

                // On the empty-reply path the client is already disposed. The empty catch keeps an
                // exception from Dispose from ending the loop.
                try
                {
                    restClient?.Dispose();
                }
                catch
                {
                }

                // The delay is 4 seconds while errors is 0, 1 or 2, then it doubles: 8 seconds at
                // 3 and 16 at 4. If the token is cancelled, this delay throws and ends the method.
                // A cancellation raised inside the try above also leaves the method this way,
                // after being caught.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1 << errors, 4)), ct);
                // The count is raised only after the delay, so the flag goes up once the second
                // consecutive failed round has waited out its delay.
                if (++errors == 2)
                    EnumerationError = true;
            }
        }

        private static Task<RestClient?> CreateRestClientAsync()
        {
            return CreateRestClientAsync(CancellationToken.None);
        }

        /// <summary>
        /// Awaits the connector component's start before returning a client for port 4000 on
        /// localhost. An exception from StartAsync reaches the caller, and the poll loop counts it
        /// as a failed round.
        /// </summary>
        private static async Task<RestClient?> CreateRestClientAsync(CancellationToken ct)
        {
            await Installer.ConnectorComponent.Instance.StartAsync(ct);

            return new RestClient("http://localhost:4000");
        }

        /// <summary>
        /// Merges a reply into Children in a single ordered pass, where index is the next child to
        /// match. An element whose Model and UniqueID equal that child's (ignoring case) updates it
        /// in place. Any other element is inserted as a new node at index, which pushes the
        /// unmatched child down. Children left past index are then removed. Example: children [A,
        /// B] and reply [B] give [B', A, B] after the pass and [B'] after trimming, so B is rebuilt
        /// as a new node.
        /// </summary>
        private void UpdatePhysicalControllers(IEnumerable<XElement> elements)
        {
            var index = 0;
            PhysicalController? selectNode = null;
            foreach (var element in elements)
            {
                var uniqueId = element.Attribute("UniqueID")?.Value;
                var model = element.Attribute("Model")?.Value;

                // Elements lacking UniqueID or Model are skipped, and index does not move.
                if (uniqueId is null || model is null)
                    continue;

                // Board is used only when a node is created, because Update does not take it.
                var board = element.Attribute("Board")?.Value ?? "unknown";
                var firmware = element.Attribute("Firmware")?.Value ?? "unknown";

                var upgradeLockAttr = element.Attribute("UpgradeLock")?.Value;
                // A missing UpgradeLock means false, and a missing MACAddressSeed means 0. A value
                // that bool.Parse or int.Parse cannot read throws, which fails the whole poll
                // round.
                var upgradeLock = upgradeLockAttr is not null && bool.Parse(upgradeLockAttr);

                var macSeedAttr = element.Attribute("MACAddressSeed")?.Value;
                var macAddressSeed = macSeedAttr is null ? 0 : int.Parse(macSeedAttr);

                var ipAddressAttr = element.Attribute("IPAddress")?.Value;
                // An absent or unparseable IPAddress becomes null instead of failing.
                var ipAddress = ipAddressAttr is not null && IPAddress.TryParse(ipAddressAttr, out var addr)
                    ? addr
                    : null;

                if (index < Children.Count &&
                    model.Equals(Children[index].Model, StringComparison.OrdinalIgnoreCase) &&
                    uniqueId.Equals(Children[index].UniqueID, StringComparison.OrdinalIgnoreCase))
                {
                    Children[index].Update(firmware, upgradeLock, macAddressSeed, ipAddress);
                    index++;
                }
                else
                {
                    var newNode = PhysicalController.Create(this, uniqueId, model, board, firmware, upgradeLock,
                        macAddressSeed, ipAddress);

                    // When Create returns null, the element is dropped and index does not advance.
                    if (newNode is not null)
                    {
                        // Only the first node created in this pass is kept, and it becomes the
                        // selection.
                        selectNode ??= newNode;

                        InsertChild(index++, newNode);
                    }
                }
            }

            // Removing from the end drops every child that the pass neither matched nor created.
            while (Children.Count > index)
            {
                RemoveChildAt(Children.Count - 1);
            }

            if (selectNode is not null)
                SelectedChild = selectNode;
        }

        private const string MyTitle = "Programmer";

        private bool disposed_;

        private CancellationTokenSource tokenSource_;

        private string? message_;

        private bool enumerationError_;
    }
}
