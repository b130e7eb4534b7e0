/*
 * Checks that AutomaticUpdater rejects a manifest whose signature was not made for it, and accepts
 * a package only when its SHA-256 equals the given lowercase hex digest.
 */
using System;
using System.IO;
using System.Text;
using LadybugsLauncher;
using Xunit;

namespace PublicInstaller.Tests
{
    public class AutomaticUpdaterTests
    {
        [Fact]
        public void VerifyRefusesAManifestWhoseSignatureDoesNotMatch()
        {
            var raw=Encoding.UTF8.GetBytes("{\"version\":\"0.21.0\",\"url\":\"https://download.launcherhub.example/downloads/Ladybugs-0.21.0.zip\",\"sha256\":\""+new string('a',64)+"\"}");
            // The decoded filler bytes were never signed over this manifest, so Verify must throw.
            var x=Assert.Throws<Exception>(()=>AutomaticUpdater.Verify(raw,Convert.FromBase64String(new string('A',512))));
            // The message is compared exactly, so rewording Verify's message breaks this test.
            Assert.Equal("Signature de mise a jour invalide.",x.Message);
        }

        [Fact]
        public void VerifiedPackageComparesTheLowercaseSha256()
        {
            string path=Path.GetTempFileName();
            try{
                File.WriteAllBytes(path,Encoding.UTF8.GetBytes("Ladybugs"));
                Assert.True(AutomaticUpdater.VerifiedPackage(path,"f8fbd18516dd2c2e0e8b36c1db8214f7b99c9a290b39d69eac0a0805ec04cb68"));
                // A different digest for the same file bytes must be refused.
                Assert.False(AutomaticUpdater.VerifiedPackage(path,new string('0',64)));
            }finally{File.Delete(path);}
        }
    }
}
