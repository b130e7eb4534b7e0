/*
 * Installs the launcher and also holds its self-updater. Both paths download a JSON manifest and
 * its RSA signature and accept it only after the signature and the manifest fields check out. They
 * then download a zip, compare its SHA-256 with the manifest, and hand the files to a PowerShell
 * script. Main builds a small WPF window whose Loaded event starts Install. Check runs the same
 * steps on a worker thread and marshals every UI change through the window's dispatcher. Both
 * refuse to proceed while a game process looks open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LadybugsLauncher;

namespace LadybugsSetup
{
    public static class Program
    {
        /// <summary>
        /// Set once in Main before the window loads; Install writes progress text and values into
        /// them.
        /// </summary>
        static TextBlock status;
        static ProgressBar progress;
        static Window window;

        [STAThread]
        public static int Main(string[] args)
        {
            // Command-line mode with no window: returns 0 only if the manifest file carries a
            // valid signature and passes every field check. Any failure, including a missing file
            // or bad base64, returns 2.
            if (args.Length==3 && args[0]=="--verify-manifest") {
                try {
                    AutomaticUpdater.Verify(
                        File.ReadAllBytes(args[1]),
                        Convert.FromBase64String(File.ReadAllText(args[2]).Trim())
                    );
                    return 0;
                } catch {
                    return 2;
                }
            }
            var p=new StackPanel{Margin=new Thickness(32)};
            p.Children.Add(new TextBlock{Text="RALROLIX",FontSize=28,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(169,244,108)),Margin=new Thickness(0,0,0,20)});
            status=new TextBlock{Text="Installation du launcher...",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,22)};
            p.Children.Add(status);
            progress=new ProgressBar{Height=8,Minimum=0,Maximum=100};
            p.Children.Add(progress);
            p.Children.Add(new TextBlock{Text="Installation dans votre dossier personnel. Aucun mot de passe Microsoft n'est demande par l'installateur.",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,22,0,0)});
            window=new Window{Title="Installer RalroLix",Width=570,Height=290,WindowStartupLocation=WindowStartupLocation.CenterScreen,Content=p,Background=new SolidColorBrush(Color.FromRgb(9,18,26)),Foreground=Brushes.White,ResizeMode=ResizeMode.NoResize};
            // Install is only awaited here, so it must catch its own errors. Its awaits resume on
            // the UI thread, which is why it can set status and progress directly.
            window.Loaded += async(s,e)=>await Install();
            new Application().Run(window);
            return 0;
        }

        static async Task Install()
        {
            try{
                ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
                using(var web=new WebClient()){
                    status.Text="Verification de la version signee...";
                    var raw=await web.DownloadDataTaskAsync(new Uri("https://download.launcherhub.example/downloads/update.json"));
                    var signature=Convert.FromBase64String(await web.DownloadStringTaskAsync(new Uri("https://download.launcherhub.example/downloads/update.sig")));
                    var release=AutomaticUpdater.Verify(raw,signature);
                    // An unreadable window title counts as a running game, so in doubt the install
                    // stops.
                    if(Process.GetProcessesByName("LadybugsEngine").Any() || Process.GetProcessesByName("java").Concat(Process.GetProcessesByName("javaw")).Any(p=>{try{return p.MainWindowTitle.IndexOf("Minecraft",StringComparison.OrdinalIgnoreCase)>=0;}catch{return true;}}))throw new Exception("Fermez Minecraft avant l'installation.");
                    string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RalroLix");
                    // GUID format "N" gives 32 hex digits with no dashes, making a fresh folder
                    // for each run.
                    string stage=Path.Combine(Path.GetTempPath(),"LadybugsInstall-"+Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(stage);
                    // The archive sits next to the staging folder, not inside it, so its own bytes
                    // are never copied as an installed file.
                    string archive=stage+".zip";
                    // Attached only after the manifest downloads, so the bar tracks just the
                    // archive.
                    web.DownloadProgressChanged+=(s,e)=>{status.Text="Telechargement de Ladybugs "+release.version+" : "+e.ProgressPercentage+" %";progress.Value=e.ProgressPercentage;};
                    await web.DownloadFileTaskAsync(new Uri(release.url),archive);
                    if(!AutomaticUpdater.VerifiedPackage(archive,release.sha256))throw new Exception("L'integrite du telechargement n'est pas valide.");
                    status.Text="Extraction et installation...";
                    // Runs on the thread pool and touches no UI controls, which keeps the window
                    // responsive.
                    await Task.Run(()=>{
                        // Every entry is checked before anything is extracted. For example, an
                        // entry named "..\x.dll" resolves outside the stage folder and aborts the
                        // whole archive.
                        using(var z=ZipFile.OpenRead(archive)){foreach(var e in z.Entries){string full=Path.GetFullPath(Path.Combine(stage,e.FullName));if(!full.StartsWith(stage+"\\",StringComparison.OrdinalIgnoreCase))throw new Exception("Archive invalide.");}z.ExtractToDirectory(stage);}
                        Directory.CreateDirectory(root);
                        // Files under the listed folders and the settings file are never copied,
                        // so copies already in the install root keep their contents. Others
                        // overwrite.
                        foreach(string src in Directory.GetFiles(stage,"*",SearchOption.AllDirectories)){string rel=src.Substring(stage.Length+1);if(rel.StartsWith("mod-source\\") || rel.StartsWith("engine-source\\") || rel.StartsWith("server\\") || rel.StartsWith("instance\\") || rel.StartsWith("auth\\") || rel=="launcher-settings.json")continue;string dst=Path.Combine(root,rel);Directory.CreateDirectory(Path.GetDirectoryName(dst));File.Copy(src,dst,true);}
                        // A nonzero exit code from Installer.ps1 aborts the install with an error.
                        var info=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+Path.Combine(root,"Installer.ps1")+"\""){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root};using(var u=Process.Start(info)){u.WaitForExit();if(u.ExitCode!=0)throw new Exception("La preparation des fichiers a echoue.");}
                    });
                    status.Text="Ladybugs est installe. Ouverture du launcher...";
                    progress.Value=100;
                    // Closing the only window ends Application.Run, so Main returns 0.
                    Process.Start(new ProcessStartInfo(Path.Combine(root,"RalroLix.exe")){UseShellExecute=true});window.Close();
                }
            }catch(Exception x){status.Text="Installation non terminee : "+x.Message;progress.Value=0;}
        }
    }
}

namespace LadybugsLauncher
{
    /// <summary>
    /// Public fields whose names match the manifest's JSON keys, filled by JavaScriptSerializer.
    /// </summary>
    public class UpdateRelease
    {
        public string version;
        public string url;
        public string sha256;
    }

    public static class AutomaticUpdater
    {
        /// <summary>
        /// Compared in Check: an update proceeds only when the manifest version is strictly
        /// greater.
        /// </summary>
        public const string Current="0.20.0";
        const string Origin="https://download.launcherhub.example/downloads/";
        const string PublicKey="<RSAKeyValue><Modulus>uO3ewhH5ffIplkgi7FSHEpMo6+ehZQLJQeFFHNIdsdgtGveMgCbo8fQob2eUJl58GTK/iS2EzbhS5EmIgq0d6iiL37/5JKV0VWJgqUWkihJeNSbSxIxchuOxm4TFBmmUoapC6ajePBX29YZaTgp1BG/73Ue2zS3drZr2YMapwouX8RxNz90OMTL+33ykW4htYZK7Vm5u9ZVUL0QH74+9y4UAV6yaUv/R8SLh928ISCWwbVDQXvYype9SmNjmltZS4bivtR1l1WbWrf7QdpG6p2HIz5F328hBSK9I54dSFZ3ZUDAFXtPPMcCC9RH0RJ6I17asWyJCqJOPa80dGCHNFOCz4UqiFbGnOEwRpxc9ikF+yNovZQ9Xt45d3fWsnqL28bithle2nYzBXTM/J/nNabnTWs37XlS6dV93LYgxS9+7ZIPGUucx9jCjKEWNOFzXVc0mAeuAlQoSAh3WoBEx61sDMFWs9clQO7FFOspbodT29mRBQkCtpg5QWsWDGQBP</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The signature is checked over the raw bytes before any parsing, so unsigned content is
        /// never deserialized. The manifest must give a parseable version and an https zip URL
        /// under /downloads/ on the fixed host. It also needs a 64-character lowercase hex hash,
        /// otherwise it throws.
        /// </summary>
        public static UpdateRelease Verify(byte[] raw,byte[] signature){using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(PublicKey);if(!rsa.VerifyData(raw,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("Signature de mise a jour invalide.");}var release=new JavaScriptSerializer().Deserialize<UpdateRelease>(Encoding.UTF8.GetString(raw));Version version;Uri uri;if(release == null || !Version.TryParse(release.version,out version) || !Uri.TryCreate(release.url,UriKind.Absolute,out uri) || uri.Scheme!="https" || uri.Host!="download.launcherhub.example" || !uri.AbsolutePath.StartsWith("/downloads/") || !uri.AbsolutePath.EndsWith(".zip") || !Regex.IsMatch(release.sha256??"", "^[a-f0-9]{64}$"))throw new Exception("Manifest de mise a jour invalide.");return release;}
        /// <summary>
        /// Hash bytes 0xAB,0x01 become "AB-01" and then "ab01". The match works only because Verify
        /// requires the expected hash in lowercase.
        /// </summary>
        public static bool VerifiedPackage(string path,string expected){using(var h=System.Security.Cryptography.SHA256.Create())using(var f=File.OpenRead(path))return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant()==expected;}
        static bool GameIsOpen()=>Process.GetProcessesByName("LadybugsEngine").Any()||Process.GetProcessesByName("java").Concat(Process.GetProcessesByName("javaw")).Any(p=>{try{return p.MainWindowTitle.IndexOf("Minecraft",StringComparison.OrdinalIgnoreCase)>=0;}catch{return true;}});
        /// <summary>
        /// Needs a Button registered under the name "Play". Play is disabled during the download
        /// and re-enabled on any failure or deferral.
        /// </summary>
        public static void Check(Window window,string root,Action<string> notify){Task.Run(()=>{try{
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;using(var web=new WebClient()){
                var release=Verify(web.DownloadData(new Uri(Origin+"update.json")),Convert.FromBase64String(web.DownloadString(new Uri(Origin+"update.sig")).Trim()));
                // For example, "0.21.0" proceeds while "0.20.0" returns silently. Verify has
                // already ensured both strings parse.
                if(new Version(release.version)<=new Version(Current))return;
                if(GameIsOpen()){window.Dispatcher.Invoke(()=>notify("Mise a jour disponible : fermez Minecraft puis relancez Ladybugs."));return;}
                window.Dispatcher.Invoke(()=>{((Button)window.FindName("Play")).IsEnabled=false;notify("Telechargement de Ladybugs "+release.version+"...");});
                string temp=Path.Combine(Path.GetTempPath(),"Ladybugs-"+Guid.NewGuid().ToString("N")+".zip");
                web.DownloadFile(release.url,temp);
                if(!VerifiedPackage(temp,release.sha256))throw new Exception("Integrite du paquet invalide.");
                window.Dispatcher.Invoke(()=>{
                    // Checked again after the download, on the UI thread just before launching,
                    // since the game may have started while the archive downloaded.
                    if(GameIsOpen()){((Button)window.FindName("Play")).IsEnabled=true;notify("Mise a jour differee : fermez Minecraft puis relancez Ladybugs.");return;}
                    // The trailing backslash is trimmed so it cannot escape the closing quote when
                    // the command line is split. The script also gets this process's id.
                    string args="-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(root,"Update-Ladybugs.ps1")+"\" -Archive \""+temp+"\" -Destination \""+root.TrimEnd('\\')+"\" -ParentPid "+Process.GetCurrentProcess().Id;
                    Process.Start(new ProcessStartInfo("powershell.exe",args){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});
                    // The window closes right after starting the script; the script receives the
                    // archive path and destination to apply the update.
                    window.Close();
                });
            }
        }catch(Exception ex){window.Dispatcher.Invoke(()=>{((Button)window.FindName("Play")).IsEnabled=true;notify("Mise a jour non appliquee : "+ex.Message);});}});}
    }
}
