/*
 * Connects the application to the external New Design Tool. It starts the tool's server through
 * PIPINGCCIF.IF and sends XML requests to it over local TCP port 50000. It can also launch the
 * tool's executable with the current request. Initialize starts the server and, unless it is
 * unavailable, subscribes to PlanChanged, so each plan change runs ValidatePlan. ValidatePlan
 * exports the plan through BlackBoxXmlConverter.Instance and then raises ResponseReceived. The
 * last response and the validation flag live in that converter. This class keeps only the server
 * state and the time of the latest change, and Cleanup undoes the subscription.
 */
namespace Misaro.BlackBoxCommunication {
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Misaro.Controls;
using Misaro.Core;
using Misaro.IO;
using Misaro.Properties;
using Misaro.Tracing;
using Misaro.Utils;

public static class DesignToolInterface {
    public const bool IsDisabled = false;

    /// <summary>
    /// Set to the current time on each plan change, whether or not a validation follows.
    /// </summary>
    private static DateTime _planModified = new DateTime();
    private static DesignToolServerState _serverState = DesignToolServerState.NotRunning;

    public static event EventHandler? ResponseReceived;
    public static event EventHandler? Started;

    public static DesignToolServerState ServerState {
        get => _serverState;
        private set => _serverState = value;
    }

    public static bool IsValidating => BlackBoxXmlConverter.Instance.IsValidating;
    public static DateTime LastResponseTimestamp => BlackBoxXmlConverter.Instance.LastResponseTimestamp;

    public static DesignToolResponse? Response => BlackBoxXmlConverter.Instance.LastResponse;

    /// <summary>
    /// This is also true while the state is NotRunning, Starting or Stopping.
    /// </summary>
    public static bool IsAvailable => ServerState != DesignToolServerState.NotAvailable;

    internal static async Task Initialize() {
        await StartServer();

        // StartServer has completed here, so the state reflects the result of this attempt.
        if (ServerState != DesignToolServerState.NotAvailable) {
            PlanManager.Instance.PlanChanged += PlanChanged;
        }
    }

    internal static Task StartServer() {
        return Task.Run(() => {
            // Starts only from NotRunning or NotAvailable. Starting, Running and Stopping return
            // without a new attempt.
            if (ServerState != DesignToolServerState.NotRunning && ServerState != DesignToolServerState.NotAvailable) {
                return;
            }

            // If another process with a similar name is running, the server counts as running
            // without calling BeginServer.
            if (SystemHelper.IsOtherInstanceWithLikeNameRunning("NewDesignTool")) {
                ServerState = DesignToolServerState.Running;
                OnStarted();
                return;
            }

            ServerState = DesignToolServerState.Starting;
            try {
                // Port 50000 here matches the port SendRequest connects to. A false result leaves
                // the state at Stopping, from which the check above makes no further attempt.
                ServerState = PIPINGCCIF.IF.BeginServer("50", "Celsius", "kg", "m", "kW", 50000) ? DesignToolServerState.Running : DesignToolServerState.Stopping;
                if (ServerState == DesignToolServerState.Running) {
                    OnStarted();
                }
            } catch (Exception) {
                // NotAvailable makes Initialize skip the PlanChanged subscription, but a later
                // StartServer call may try again.
                ServerState = DesignToolServerState.NotAvailable;
            }
        });
    }

    /// <summary>
    /// Sets the state to NotRunning whatever EndServer did.
    /// </summary>
    public static void EndServer() {
        PIPINGCCIF.IF.EndServer();
        ServerState = DesignToolServerState.NotRunning;
    }

    /// <summary>
    /// Sends the UTF-8 request over a new local connection and collects the reply until the stream
    /// stays quiet. On any failure it shows an error notification and returns whatever text was
    /// collected, possibly empty.
    /// </summary>
    public static Task<string> SendRequest(string xml) {
        return Task.Run(() => {
            var responseBuilder = new StringBuilder();

            try {
                using var client = new TcpClient("localhost", 50000);
                byte[] data = Encoding.UTF8.GetBytes(xml);

                using NetworkStream stream = client.GetStream();

                // Send request.
                stream.Write(data, 0, data.Length);
                int idle = 0; // Wait for <EOF>s because client never closes stream.
                // A single decoder keeps state across reads, so a multi-byte character split over
                // two 256-byte chunks is still decoded correctly.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                while (idle < 5) {
                    data = new byte[256];
                    string input = string.Empty;

                    // Until the answer starts, Read waits for it; after that only data at hand is read.
                    int count = responseBuilder.Length == 0 || stream.DataAvailable ? stream.Read(data, 0, data.Length) : 0;
                    char[] chars = new char[decoder.GetCharCount(data, 0, count)];
                    decoder.GetChars(data, 0, count, chars, 0);
                    input = new string(chars);
                    responseBuilder.Append(input);

                    // Evaluate idle state.
                    if (count == 0) {
                        // Five empty polls in a row, each followed by a 100 ms sleep, end the loop
                        // after about half a second of silence. Any data received resets the
                        // count.
                        idle += 1;
                        Thread.Sleep(100);
                    }
                    else {
                        idle = 0;
                    }
                }
            } catch {
                Notifier.ShowMessage("New Design Tool", "New Design Tool kann nicht gestartet werden!", TracingCategories.Error);
            }

            return responseBuilder.ToString();
        });
    }

    public static string? GetErrorText(int errorCode) {
        // For example, error code 12 looks up the resource "DesignTool_ErrorCode12". The result is
        // null when no such resource exists.
        return Resources.ResourceManager.GetString("DesignTool_ErrorCode" + errorCode);
    }

    public static void Cleanup() {
        PlanManager.Instance.PlanChanged -= PlanChanged;
        // The server is ended only if no other instance of the application is running.
        if (!SystemHelper.IsOtherInstanceRunning()) {
            EndServer();
        }
    }

    public static async Task ValidatePlan() {
        // Validated implicilty.
        await BlackBoxXmlConverter.Instance.ExportPlan();

        // ResponseReceived is raised only after the export has finished, so handlers can read the
        // new Response.
        PlanManager.CreateNewAction();
        OnResponseReceived();
    }

    public static void Reset() {
        BlackBoxXmlConverter.Instance.Reset();
    }

    /// <summary>
    /// Skips validation while one is already running or validation is suspended.
    /// </summary>
    private static async void PlanChanged(object? sender, EventArgs e) {
        _planModified = DateTime.Now;

        if (!IsValidating && !PlanValidator.SuspendValidation) {
            await ValidatePlan();
        }
    }

    private static void OnResponseReceived() {
        ResponseReceived?.Invoke(null, EventArgs.Empty);
    }

    private static void OnStarted() {
        Started?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false when there is no response yet, or when writing the file or launching the tool
    /// throws. In that case the message is logged.
    /// </summary>
    public static bool RunDesignToolWithCurrentRequest() {
        var response = Response;
        if (response == null) {
            return false;
        }

        try {
            var tempXmlFile = WriteTempFile(response.RequestXml);
            // The path is quoted so that a temp folder containing spaces stays one argument.
            RunFromCommandLine(["/ekf", $"\"{tempXmlFile}\""]);
        } catch (Exception e) {
            ErrorLogger.WriteError(e.Message);
            return false;
        }

        return true;
    }

    public static string WriteTempFile(string xml) {
        // The file name is fixed, so each call overwrites the previous request file.
        string tempFile = Path.Combine(EnvironmentPaths.TempFolder, $"CurrentRequest.xml");
        File.WriteAllText(tempFile, xml);
        return tempFile;
    }

    public static void RunFromCommandLine(string[]? args = null) {
        var blackBoxDir = GetBlackBoxDirectory();
        if (blackBoxDir == null) {
            throw new Exception("Could not find Design Tool directory!");
        }

        ProcessStartInfo startInfo = new(Path.Combine(blackBoxDir.FullName, "Program\\NewDesignTool.exe"));
        if (args != null) {
            startInfo.Arguments = string.Join(" ", args);
        }

        Process.Start(startInfo);
    }

    /// <summary>
    /// Looks in the x86 Program Files folder, then in the process's Program Files folder, then in
    /// the expanded %systemdrive%\Program Files. The last one covers a 32-bit process, whose
    /// ProgramFiles path can point to the x86 folder. Returns null if none of them exists.
    /// </summary>
    private static DirectoryInfo? GetBlackBoxDirectory() {
        DirectoryInfo dir;

        // Current OS.
        dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "NewDesignTool"));
        if (dir.Exists) {
            return dir;
        }

        // Try 64 bit.
        dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NewDesignTool"));
        if (dir.Exists) {
            return dir;
        }

        // Try X64 explicit.
        dir = new DirectoryInfo(Path.Combine(Environment.ExpandEnvironmentVariables("%systemdrive%\\Program Files"), "NewDesignTool"));
        if (dir.Exists) {
            return dir;
        }

        return null;
    }
}
}
