// Stand-in for Burn, the WiX engine that hosts the bootstrapper application on Windows and cannot
// run here. It keeps string variables, formats "[Name]", logs to the console, and runs Detect, Plan
// and Apply by calling the application back for the packages of a BootstrapperApplicationData.xml,
// recording each package's planned state. Members that the project never calls throw.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace IxtaTia.Stubs
{
    public class EngineStandIn : IBootstrapperEngine
    {
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private static readonly XNamespace DataNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private readonly string _dataFile;

        public EngineStandIn(string dataFile)
        {
            this._dataFile = dataFile;
        }

        public IBootstrapperApplication Application { get; set; }

        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();

        public Dictionary<string, RequestState> PlannedStates { get; } = new Dictionary<string, RequestState>();

        /// <summary>Detect, Plan and Apply, in the order the application asked for them.</summary>
        public List<string> Steps { get; } = new List<string>();

        public int ExitCode { get; private set; }

        public ManualResetEvent Quitted { get; } = new ManualResetEvent(false);

        private List<string> PackageIds()
        {
            return XElement.Load(this._dataFile).Elements(DataNamespace + "WixPackageProperties")
                .Select(e => (string)e.Attribute("Package")).ToList();
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            if (!this.Variables.TryGetValue(wzVariable, out string value))
            {
                return E_NOTFOUND;
            }
            if (pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            if (wzValue == IntPtr.Zero)
            {
                this.Variables.Remove(wzVariable);
            }
            else
            {
                this.Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
            }
        }

        // "[Name]" becomes the variable's value; an unknown variable becomes empty, as in Burn.
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string value = Regex.Replace(wzIn, @"\[(\w+)\]",
                m => this.Variables.TryGetValue(m.Groups[1].Value, out string v) ? v : string.Empty);
            if (pcchOut <= value.Length)
            {
                pcchOut = value.Length + 1;
                return E_MOREDATA;
            }
            wzOut.Clear().Append(value);
            return 0;
        }

        public void Log(LogLevel level, string wzMessage)
        {
            Console.WriteLine("[{0}] {1}", level, wzMessage);
        }

        public void Detect(IntPtr hwndParent)
        {
            this.Steps.Add("Detect");
            this.Application.OnDetectBegin(false, this.PackageIds().Count);
            this.Application.OnDetectComplete(0);
        }

        // Every package is planned Present unless the application asks for another state.
        public void Plan(LaunchAction action)
        {
            this.Steps.Add("Plan " + action);
            List<string> packageIds = this.PackageIds();
            this.Application.OnPlanBegin(packageIds.Count);
            foreach (string packageId in packageIds)
            {
                RequestState state = RequestState.Present;
                this.Application.OnPlanPackageBegin(packageId, ref state);
                this.PlannedStates[packageId] = state;
            }
            this.Application.OnPlanComplete(0);
        }

        public void Apply(IntPtr hwndParent)
        {
            this.Steps.Add("Apply");
            this.Application.OnApplyBegin();
            this.Application.OnApplyComplete(0, ApplyRestart.None);
        }

        public void Quit(int dwExitCode)
        {
            this.ExitCode = dwExitCode;
            this.Quitted.Set();
        }

        public void CloseSplashScreen() => throw new NotSupportedException();
        public int Elevate(IntPtr hwndParent) => throw new NotSupportedException();
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
        public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotSupportedException();
        public void GetPackageCount(out int pcPackages) => throw new NotSupportedException();
        public int GetVariableNumeric(string wzVariable, out long pllValue) => throw new NotSupportedException();
        public int GetVariableVersion(string wzVariable, out long pqwValue) => throw new NotSupportedException();
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotSupportedException();
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotSupportedException();
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotSupportedException();
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotSupportedException();
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotSupportedException();
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => throw new NotSupportedException();
        public void SetVariableNumeric(string wzVariable, long llValue) => throw new NotSupportedException();
        public void SetVariableVersion(string wzVariable, long qwValue) => throw new NotSupportedException();
    }
}
