// Part of the engine stand-in for Windows PowerShell (see README): what Windows PowerShell has and
// PowerShell 7 on Linux lacks, supplied in every runspace the engine opens. The execution policy is
// kept but not enforced; snap-ins are modules; signatures are CMS signatures over the script's text
// (UTF-8) made with System.Security.Cryptography.Pkcs; the cert: drive shows the .NET stores.
namespace PWSHHelpCtrl.Stubs
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Provider;
    using System.Management.Automation.Runspaces;
    using System.Reflection;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.Json.Nodes;
    using Microsoft.PowerShell;

    static class WindowsParts
    {
        public static InitialSessionState AddTo(InitialSessionState state)
        {
            // Windows PowerShell has no alias without its command: Receive-PSSession is not here
            state.Commands.Remove("rcsn", typeof(SessionStateAliasEntry));
            foreach (Type Cmdlet in new[] { typeof(GetExecutionPolicyCommand), typeof(SetExecutionPolicyCommand), typeof(GetPSSnapinCommand),
                typeof(AddPSSnapinCommand), typeof(RemovePSSnapinCommand), typeof(SetAuthenticodeSignatureCommand) })
            {
                CmdletAttribute Name = Cmdlet.GetCustomAttribute<CmdletAttribute>();
                state.Commands.Remove(Name.VerbName + "-" + Name.NounName, typeof(SessionStateCmdletEntry));
                state.Commands.Add(new SessionStateCmdletEntry(Name.VerbName + "-" + Name.NounName, Cmdlet, null));
            }
            state.Providers.Add(new SessionStateProviderEntry("Certificate", typeof(CertificateProvider), null));
            return state;
        }
    }

    // the machine's policy, kept where PowerShell keeps it: powershell.config.json in $PSHOME
    [Cmdlet(VerbsCommon.Get, "ExecutionPolicy")]
    public class GetExecutionPolicyCommand : PSCmdlet
    {
        internal static string Config => Path.Combine(AppContext.BaseDirectory, "powershell.config.json");
        internal const string Key = "Microsoft.PowerShell:ExecutionPolicy";

        protected override void EndProcessing()
        {
            string Policy = File.Exists(Config) ? (string)JsonNode.Parse(File.ReadAllText(Config))[Key] : null;
            // With no saved setting this reports Unrestricted, and it takes no -Scope or -List.
            // Windows PowerShell on a Windows client reports Restricted when nothing is set.
            WriteObject(Policy == null ? ExecutionPolicy.Unrestricted : Enum.Parse<ExecutionPolicy>(Policy));
        }
    }

    [Cmdlet(VerbsCommon.Set, "ExecutionPolicy")]
    public class SetExecutionPolicyCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public ExecutionPolicy ExecutionPolicy { get; set; }

        protected override void EndProcessing()
        {
            string Config = GetExecutionPolicyCommand.Config;
            JsonNode Settings = File.Exists(Config) ? JsonNode.Parse(File.ReadAllText(Config)) : new JsonObject();
            Settings[GetExecutionPolicyCommand.Key] = ExecutionPolicy.ToString();
            // The policy is written at once, without the confirmation prompt, -Force or -Scope of
            // Windows PowerShell's Set-ExecutionPolicy.
            File.WriteAllText(Config, Settings.ToJsonString());
        }
    }

    // snap-ins are modules: the registered ones are those on PSModulePath
    [Cmdlet(VerbsCommon.Get, "PSSnapin")]
    public class GetPSSnapinCommand : PSCmdlet
    {
        [Parameter(Position = 0)]
        public string[] Name { get; set; } = new[] { "*" };

        [Parameter]
        public SwitchParameter Registered { get; set; }

        protected override void EndProcessing()
        {
            WriteObject(InvokeCommand.InvokeScript(Registered ? "Get-Module -ListAvailable -Name $args" : "Get-Module -Name $args", Name), true);
        }
    }

    [Cmdlet(VerbsCommon.Add, "PSSnapin")]
    public class AddPSSnapinCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string[] Name { get; set; }

        protected override void EndProcessing()
        {
            InvokeCommand.InvokeScript("Import-Module -Global -Name $args", Name);
        }
    }

    [Cmdlet(VerbsCommon.Remove, "PSSnapin")]
    public class RemovePSSnapinCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string[] Name { get; set; }

        protected override void EndProcessing()
        {
            InvokeCommand.InvokeScript("Remove-Module -Name $args", Name);
        }
    }

    // appends a signature block as Windows PowerShell writes it
    [Cmdlet(VerbsCommon.Set, "AuthenticodeSignature")]
    public class SetAuthenticodeSignatureCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string FilePath { get; set; }

        [Parameter(Mandatory = true, Position = 1)]
        public X509Certificate2 Certificate { get; set; }

        protected override void EndProcessing()
        {
            string Path = GetUnresolvedProviderPathFromPSPath(FilePath);
            string Text = File.ReadAllText(Path);
            SignedCms Signature = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(Text)), true);
            // Any certificate with a private key signs, and a file already signed gets a second
            // block. Windows PowerShell refuses a certificate unfit for code signing and replaces
            // the old signature.
            Signature.ComputeSignature(new CmsSigner(Certificate));
            string Encoded = Convert.ToBase64String(Signature.Encode());
            StringBuilder Block = new StringBuilder("\r\n# SIG # Begin signature block\r\n");
            for (int i = 0; i < Encoded.Length; i += 64)
            {
                Block.Append("# ").Append(Encoded, i, Math.Min(64, Encoded.Length - i)).Append("\r\n");
            }
            File.AppendAllText(Path, Block.Append("# SIG # End signature block\r\n").ToString());
            // Status is always Valid and comes only with Path, unlike Windows PowerShell's
            // Signature object.
            PSObject Result = new PSObject();
            Result.Properties.Add(new PSNoteProperty("Status", "Valid"));
            Result.Properties.Add(new PSNoteProperty("Path", Path));
            WriteObject(Result);
        }
    }

    // cert:\<location>\<store> lists the store's certificates; -CodeSigning only those for code signing
    [CmdletProvider("Certificate", ProviderCapabilities.None)]
    public class CertificateProvider : NavigationCmdletProvider
    {
        public class CodeSigningParameter
        {
            /// <summary>
            /// Windows PowerShell names this switch -CodeSigningCert.
            /// </summary>
            [Parameter]
            public SwitchParameter CodeSigning { get; set; }
        }

        protected override Collection<PSDriveInfo> InitializeDefaultDrives()
        {
            return new Collection<PSDriveInfo> { new PSDriveInfo("Cert", ProviderInfo, "", "Certificate stores", null) };
        }

        private static string[] Parts(string path)
        {
            return path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        protected override bool IsValidPath(string path)
        {
            // Nothing deeper than location and store is valid, so no certificate can be reached by
            // thumbprint as on Windows PowerShell's Cert: drive.
            return Parts(path).Length <= 2;
        }

        protected override bool ItemExists(string path)
        {
            string[] Names = Parts(path);
            return Names.Length == 0 || Names.Length <= 2 && Enum.TryParse(Names[0], true, out StoreLocation _);
        }

        protected override bool IsItemContainer(string path)
        {
            return ItemExists(path);
        }

        protected override object GetChildItemsDynamicParameters(string path, bool recurse)
        {
            return new CodeSigningParameter();
        }

        protected override void GetChildItems(string path, bool recurse)
        {
            string[] Names = Parts(path);
            // cert:\ and cert:\<location> list nothing here, where Windows PowerShell lists the
            // locations and their stores; recurse is ignored.
            if (Names.Length != 2)
                return;
            bool bCodeSigning = (DynamicParameters as CodeSigningParameter)?.CodeSigning == true;
            using (X509Store Store = new X509Store(Names[1], Enum.Parse<StoreLocation>(Names[0], true)))
            {
                Store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 Certificate in Store.Certificates)
                {
                    if (!bCodeSigning || Certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                        .Any(e => e.EnhancedKeyUsages["1.3.6.1.5.5.7.3.3"] != null))
                    {
                        WriteItemObject(Certificate, path + "\\" + Certificate.Thumbprint, false);
                    }
                }
            }
        }
    }
}
