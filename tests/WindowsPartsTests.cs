/*
 * Checks execution policy, script signing and snap-in listing. The signing tests make a
 * self-signed certificate inside the engine with MakeCertificate and hand it to SignScriptFile,
 * either as a PFX file or through the current user's My store. Signer then verifies the appended
 * signature block in the engine and reads back the signer's thumbprint. The policy and HOME are
 * restored in finally blocks, because the policy is seen by later Editors and HOME belongs to the
 * whole process.
 */
using System;
using System.IO;
using Xunit;

namespace PWSHHelpCtrl.Tests
{
    // execution policy, signing and snap-ins, which the engine stand-in supplies as Windows PowerShell has them
    public class WindowsPartsTests
    {
        [Fact]
        public void SetExecutionPolicyKeepsThePolicyAndRefusesAWrongName()
        {
            string Original;
            using (Editor Editor = new Editor())
            {
                // Saves the current policy so the finally block can put it back.
                Editor.Help.GetExecutionPolicy(out Original);
                try
                {
                    string Policy;
                    Editor.Help.SetExecutionPolicy("AllSigned");
                    Editor.Help.GetExecutionPolicy(out Policy);
                    Assert.Equal("AllSigned", Policy);
                    // Record.Exception swallows whatever the bad name throws; what matters is that
                    // the stored policy stays AllSigned.
                    Record.Exception(() => Editor.Help.SetExecutionPolicy("NoSuchPolicy"));
                    Editor.Help.GetExecutionPolicy(out Policy);
                    Assert.Equal("AllSigned", Policy);
                    // A new Editor reads the same policy, so the setting outlives the Editor that
                    // set it.
                    using (Editor Later = new Editor())
                    {
                        Later.Help.GetExecutionPolicy(out Policy);
                        Assert.Equal("AllSigned", Policy);
                    }
                }
                finally
                {
                    Editor.Help.SetExecutionPolicy(Original);
                }
            }
        }

        [Fact]
        public void SignScriptFileSignsWithAPfxFile()
        {
            // GetTempFileName creates both files; the export later overwrites the PFX file.
            string Script = Path.GetTempFileName(), Pfx = Path.GetTempFileName();
            File.WriteAllText(Script, "'to be signed'\n");
            using (Editor Editor = new Editor())
            {
                // Exports the code-signing certificate with its key and no password to the PFX
                // file that SignScriptFile is given.
                string Thumbprint = MakeCertificate(Editor, true, "[IO.File]::WriteAllBytes('" + Pfx + "', $cert.Export('Pfx'))");
                Editor.Help.SignScriptFile(Script, Pfx);
                // SignScriptFile's result object is written to the window, and Status=Valid shows
                // that signing succeeded.
                Assert.Contains("@{Status=Valid; Path=" + Script + "}", Editor.Output());
                Assert.Equal(Thumbprint, Signer(Editor, Script));
            }
        }

        [Fact]
        public void SignScriptFileSignsWithTheFirstCodeSigningCertificateOfTheUser()
        {
            string Script = Path.GetTempFileName(), Home = Environment.GetEnvironmentVariable("HOME");
            File.WriteAllText(Script, "'to be signed'\n");
            // Points HOME at a new empty folder, so the CurrentUser store that the script fills is
            // kept apart from the user's own certificates.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            try
            {
                using (Editor Editor = new Editor())
                {
                    string AddToStore = "$store = [Security.Cryptography.X509Certificates.X509Store]::new('My', 'CurrentUser'); $store.Open('ReadWrite')\n" +
                        "$store.Add([Security.Cryptography.X509Certificates.X509Certificate2]::new($cert.Export('Pfx'), '', 'PersistKeySet'))";
                    // This first certificate is for servers only, so signing with an empty PFX
                    // path finds no code-signing certificate and must leave the script unchanged.
                    MakeCertificate(Editor, false, AddToStore);
                    Editor.Help.SignScriptFile(Script, "");
                    Assert.Equal("'to be signed'\n", File.ReadAllText(Script));
                    // Once a code-signing certificate is added to the store, it is the one used,
                    // and Signer confirms its thumbprint.
                    string Thumbprint = MakeCertificate(Editor, true, AddToStore);
                    Editor.Help.SignScriptFile(Script, "");
                    Assert.Equal(Thumbprint, Signer(Editor, Script));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", Home);
            }
        }

        [Fact]
        public void SnapinsAreTheModulesOnPSModulePath()
        {
            // TestModule gives the module name that must appear among the snap-ins.
            string Module = Editor.TestModule();
            using (Editor Editor = new Editor())
            {
                Assert.Contains(Module, Editor.Help.GetSnapins().Split('\n'));
                // Both values of the flag must list the module's Get-TestThing cmdlet.
                Assert.Contains("Get-TestThing", Editor.Help.GetSnapinCmdlets(Module, false).Split('\n'));
                Assert.Contains("Get-TestThing", Editor.Help.GetSnapinCmdlets(Module, true).Split('\n'));
            }
        }

        // makes a self-signed certificate $cert in the engine, for code signing or for servers, runs
        // store on it and gives its thumbprint
        private static string MakeCertificate(Editor editor, bool bCodeSigning, string store)
        {
            // The bool only chooses the enhanced key usage OID. The rest is the same self-signed
            // RSA 2048, SHA256 certificate, valid from a day ago to a day ahead.
            editor.Run("$usage = [Security.Cryptography.OidCollection]::new(); $null = $usage.Add([Security.Cryptography.Oid]::new('" +
                (bCodeSigning ? "1.3.6.1.5.5.7.3.3" : "1.3.6.1.5.5.7.3.1") + "'))\n" +
                "$request = [Security.Cryptography.X509Certificates.CertificateRequest]::new('CN=PWSHHelp Test', [Security.Cryptography.RSA]::Create(2048), 'SHA256', [Security.Cryptography.RSASignaturePadding]::Pkcs1)\n" +
                "$request.CertificateExtensions.Add([Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension]::new($usage, $false))\n" +
                "$cert = $request.CreateSelfSigned([DateTimeOffset]::Now.AddDays(-1), [DateTimeOffset]::Now.AddDays(1))\n" +
                store + "\n'thumbprint ' + $cert.Thumbprint");
            string Output = editor.Output();
            // Skips the 11 characters of 'thumbprint ' and takes the 40 hex digits of the
            // thumbprint; LastIndexOf picks this run's line when earlier output has one too.
            return Output.Substring(Output.LastIndexOf("thumbprint ") + 11, 40);
        }

        // checks the script's signature block against its text in the engine and gives the signer's thumbprint
        private static string Signer(Editor editor, string script)
        {
            // Cuts the file at the CRLF signature marker and joins the base64 comment lines after
            // it. It then checks the detached CMS signature against the UTF-8 bytes of the text
            // before the marker. CheckSignature(true) checks the signature only, not the chain, so
            // the self-signed certificate passes.
            editor.Run("$text = [IO.File]::ReadAllText('" + script + "')\n" +
                "$begin = $text.IndexOf(\"`r`n# SIG # Begin signature block`r`n\")\n" +
                "$base64 = ($text.Substring($begin) -split \"`r`n\" | Where-Object { $_ -match '^# [A-Za-z0-9+/=]+$' } | ForEach-Object { $_.Substring(2) }) -join ''\n" +
                "$content = [Security.Cryptography.Pkcs.ContentInfo]::new([Text.Encoding]::UTF8.GetBytes($text.Substring(0, $begin)))\n" +
                "$cms = [Security.Cryptography.Pkcs.SignedCms]::new($content, $true); $cms.Decode([Convert]::FromBase64String($base64)); $cms.CheckSignature($true)\n" +
                "'signer ' + $cms.SignerInfos[0].Certificate.Thumbprint");
            string Output = editor.Output();
            // If verification threw, no signer line is written, and the test fails here rather
            // than in Substring.
            Assert.Contains("signer ", Output);
            // 7 is the length of 'signer '; the 40 characters after it are the thumbprint.
            return Output.Substring(Output.LastIndexOf("signer ") + 7, 40);
        }
    }
}
