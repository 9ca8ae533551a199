/*
 * Acts as the launcher and the update installer. It resolves the installation layout from its own
 * folder, holds an exclusive update.lock for the whole run and verifies the active version. It
 * then starts that version (optionally with a .ytd file), runs one of the --verify modes, or
 * performs --install / --rollback. Install and rollback end the same way: the target is started
 * with a one-time ready token, must confirm through a ready file, and only then is the active
 * pointer committed with the old current version kept as previous. A failure writes a REFUSED line
 * to a state result file, restarts the old version if the pointer still names it, and returns 2.
 */
namespace EVTAREL.Updates;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MivaRel.UI;

internal static class Installer
{
    /// <summary>
    /// Test HTTP handler that ignores the request and answers 200 with the given stream and a
    /// declared Content-Length, so VerifyResilience can control what the downloader is told to
    /// expect, e.g. manifest.Size+1 for the truncated case.
    /// </summary>
    private sealed class VerificationHandler(long length,Stream stream):HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var content=new StreamContent(stream);content.Headers.ContentLength=length;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK){Content=content});
        }
    }

    /// <summary>
    /// Serves only the first asynchronous read: once Position has left 0, both ReadAsync overloads
    /// fail with IOException, so the downloader sees some data and then a broken connection.
    /// Synchronous Read is not overridden.
    /// </summary>
    private sealed class InterruptedStream(byte[] data):MemoryStream(data)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer,CancellationToken cancellationToken=default)
        {
            return Position==0?base.ReadAsync(buffer,cancellationToken):ValueTask.FromException<int>(new IOException("Simulated connection interruption."));
        }

        public override Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken)
        {
            return Position==0?base.ReadAsync(buffer,offset,count,cancellationToken):Task.FromException<int>(new IOException("Simulated connection interruption."));
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        var language=EvtarelLanguagePreference.Load();
        // English is chosen only when the stored preference is exactly "en"; everything else,
        // including Load's fallback, shows French.
        string T(string fr,string en)=>language=="en"?en:fr;
        UpdateLayout? layout=null;
        string? createdId=null;
        // Each verification switch counts only as the sole argument; with extra arguments it falls
        // through to the install/rollback parsing and is rejected as unsupported.
        var verify=args.Length==1&&args[0]=="--verify";
        var verifyLanguage=args.Length==1&&args[0]=="--verify-language";
        var verifyResilience=args.Length==1&&args[0]=="--verify-resilience";
        var verifyLayout=args.Length==1&&args[0]=="--verify-layout";
        // Besides selecting a mode, isVerification picks the result file for a failure and
        // suppresses the message box in the catch block.
        var isVerification=verify||verifyResilience||verifyLayout||verifyLanguage;

        try
        {
            var trust=EvtarelUpdateProtocol.LoadTrust(typeof(Installer).Assembly)??throw new InvalidDataException("LIVE trust missing.");
            layout=EvtarelUpdateProtocol.LayoutForRoot(AppContext.BaseDirectory,trust);
            // Refuses to run unless this process is the launcher recorded in the layout derived
            // from AppContext.BaseDirectory.
            if(!EvtarelUpdateProtocol.SamePath(layout.Launcher,Environment.ProcessPath??""))throw new InvalidDataException("Unexpected launcher path.");
            // An existing lock file goes through CheckFile before it is opened.
            var lockPath=Path.Combine(layout.State,"update.lock");if(File.Exists(lockPath))EvtarelUpdateProtocol.CheckFile(lockPath);
            // FileShare.None plus the using declaration keep the lock until Main returns, so a
            // second launcher or installer started meanwhile fails here with IOException and
            // reports REFUSED instead of racing on the active pointer.
            using var operationLock=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            // Every command, even a plain launch, fails here if the active version does not pass
            // VerifyVersion.
            var active=EvtarelUpdateProtocol.ReadActive(layout);VerifyVersion(layout,active.Current);
            if(verifyLayout)return 0;
            // A file open is either "--open <path>" or a single argument whose extension is .ytd
            // in any letter case.
            var openRequest=(args.Length==2&&args[0]=="--open")||(args.Length==1&&string.Equals(Path.GetExtension(args[0]),".ytd",StringComparison.OrdinalIgnoreCase));
            if(args.Length==0||openRequest)
            {
                // Launching refuses while any process with the product's executable name runs from
                // inside the versions folder.
                EnsureNoOtherInstances(layout);
                string? ytd=null;
                if(openRequest)
                {
                    ytd=Path.GetFullPath(args[^1]);
                    if(!File.Exists(ytd)||!string.Equals(Path.GetExtension(ytd),".ytd",StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid YTD file.");
                }
                // The using only releases the Process handle; the started application keeps
                // running after the launcher exits.
                using var application=StartVersion(layout,active.Current,null,ytd);
                return 0;
            }
            if(verifyLanguage)
            {
                VerifyLanguageStorage(layout);return 0;
            }
            if(verifyResilience)
            {
                VerifyResilience(layout,active);return 0;
            }
            if(isVerification)
            {
                var manifest=EvtarelUpdateProtocol.ReadManifest(layout);
                // Equal versions are refused as well as older ones.
                if(EvtarelUpdateProtocol.ParseVersion(manifest.Version)<=EvtarelUpdateProtocol.ParseVersion(EvtarelUpdateProtocol.VersionOfId(active.Current)))throw new InvalidDataException("The update package is not newer.");
                // The package is extracted into a throwaway .verify-<guid> folder that is removed
                // whatever happens; the unchanged ActiveVersion is then committed, exercising
                // CommitActive without switching versions.
                var staging=Path.Combine(layout.Versions,".verify-"+Guid.NewGuid().ToString("N"));
                try{EvtarelUpdateProtocol.VerifyAndExtract(layout,manifest,staging);}
                finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
                EvtarelUpdateProtocol.CommitActive(layout,active);
                WriteResult(layout,"last-verify.txt","OK: signature, SHA-256, archive, executable version, required template and atomic pointer.");return 0;
            }

            // Install expects exactly "--install <parent pid> <current id> <offered version>";
            // rollback takes the first three the same way, or "--rollback" alone when no parent
            // has to be awaited.
            var isInstall=args.Length==4&&args[0]=="--install";
            var isRollback=(args.Length==3||args.Length==1)&&args[0]=="--rollback";
            if(!isInstall&&!isRollback)throw new ArgumentException("Unsupported update command.");

            using var progress=new InstallerProgress();
            progress.Set("Fermeture de la version actuelle…","Closing the current version…");
            if(args.Length>1)
            {
                // NumberStyles.None rejects signs and whitespace, so the pid must be a plain
                // positive decimal; the id sent by the parent must still be the active one,
                // otherwise the pointer changed since the request.
                if(!int.TryParse(args[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var parentPid)||parentPid<=0||args[2]!=active.Current)throw new InvalidDataException("Active version changed.");
                WaitForParent(layout,active.Current,parentPid);
            }
            EnsureNoOtherInstances(layout);
            // From here on, a failure restarts this version in the catch block, provided the
            // active pointer still names it.
            createdId=active.Current;
            string targetId;
            if(isInstall)
            {
                progress.BeginDownload();
                var offer=EvtarelRemoteFeed.FetchAsync(layout,progress.Token).GetAwaiter().GetResult();
                var manifest=offer.Manifest;
                // The feed is fetched again here, so the offer must still carry the exact version
                // the parent asked for and still be newer than the active one.
                if(manifest.Version!=args[3]||EvtarelUpdateProtocol.ParseVersion(manifest.Version)<=EvtarelUpdateProtocol.ParseVersion(EvtarelUpdateProtocol.VersionOfId(active.Current)))throw new InvalidDataException("The update offer changed or is not newer.");
                EvtarelRemoteFeed.DownloadAsync(layout,offer,progress.ReportDownload,progress.Token).GetAwaiter().GetResult();
                // A cancel that arrives after DownloadAsync returns is still honoured before
                // extraction starts.
                progress.EndDownload();progress.Token.ThrowIfCancellationRequested();
                progress.Set("Vérification SHA-256 et extraction sécurisée…","Verifying SHA-256 and extracting safely…");
                targetId=EvtarelUpdateProtocol.NewId(manifest.Version);
                var staging=Path.Combine(layout.Versions,".stage-"+Guid.NewGuid().ToString("N"));
                // The version folder appears only through a move after VerifyAndExtract succeeds;
                // if the move fails the staging folder is deleted, and after a successful move the
                // Exists check in finally is false.
                try{EvtarelUpdateProtocol.VerifyAndExtract(layout,manifest,staging);Directory.Move(staging,layout.VersionDirectory(targetId));}
                finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
            }
            else
            {
                // Rollback targets only the recorded previous version and only if it is strictly
                // older; after one rollback, previous names the newer build, so an immediate
                // second rollback is refused.
                targetId=active.Previous??throw new InvalidOperationException("No previous version to restore.");
                if(EvtarelUpdateProtocol.ParseVersion(EvtarelUpdateProtocol.VersionOfId(targetId))>=EvtarelUpdateProtocol.ParseVersion(EvtarelUpdateProtocol.VersionOfId(active.Current)))throw new InvalidOperationException("No older version to restore.");
                VerifyVersion(layout,targetId);
            }

            progress.Set("Démarrage et vérification de la version cible…","Starting and checking the target version…");
            // Until the target confirms readiness, the old pointer stays in force.
            var candidate=StartAndWaitReady(layout,targetId);
            try
            {
                try{
                    // The candidate may have closed between its ready confirmation and this point;
                    // a closed candidate must not become the active version.
                    if(candidate.HasExited)throw new IOException("New application exited before switching.");
                    progress.Set("Validation du démarrage et enregistrement de la version active…","Confirming startup and committing the active version…");
                    // The old current becomes previous, which is what a later --rollback restores.
                    EvtarelUpdateProtocol.CommitActive(layout,new ActiveVersion(targetId,active.Current));
                }
                catch{CloseCandidate(candidate);throw;}
                createdId=null;// Never cleanup after the atomic active pointer switch.
                // Best-effort write: the switch has already happened, so a write error must not
                // turn success into a failure.
                TryWriteResult(layout,"last-result.txt",(isInstall?"UPDATE OK: ":"ROLLBACK OK: ")+EvtarelUpdateProtocol.VersionOfId(active.Current)+" -> "+EvtarelUpdateProtocol.VersionOfId(targetId));
                return 0;
            }
            finally{candidate?.Dispose();}
        }
        catch(Exception error)
        {
            if(layout!=null)
            {
                // Each mode reports to its own file, e.g. a failed --verify-language writes
                // last-language-verify.txt and a failed install writes last-result.txt.
                TryWriteResult(layout,verifyLanguage?"last-language-verify.txt":verifyResilience?"last-resilience-verify.txt":isVerification?"last-verify.txt":"last-result.txt","REFUSED: "+error.Message);
                if(createdId!=null)
                {
                    try{
                        // The old version is restarted only when the pointer still names it and no
                        // instance runs; errors here are swallowed so the original error still
                        // reaches the user and exit code 2.
                        if(EvtarelUpdateProtocol.ReadActive(layout).Current==createdId){
                            EnsureNoOtherInstances(layout);using var ignored=StartVersion(layout,createdId,null);
                        }
                    }catch{}
                }
            }
            // Cancellation and timeouts get a fixed explanation instead of the exception text.
            if(!isVerification)System.Windows.MessageBox.Show(T("Opération non terminée. La version active reste disponible via EVTAREL_Start.exe.","Operation not completed. The active version is still available through EVTAREL_Start.exe.")+"\n\n"+(error is OperationCanceledException?T("Téléchargement annulé ou délai dépassé.","Download cancelled or timed out."):error.Message)+"\n\n"+T("Si une fenêtre est encore ouverte, fermez-la avant de relancer.","If a window is still open, close it before restarting."),T("EVTAREL TEAM — Mise à jour","EVTAREL TEAM — Update"),System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);
            return 2;
        }
    }

    /// <summary>
    /// Drives the downloader through fake HTTP clients and requires each failure mode to raise the
    /// expected exception type while leaving the active pointer, the feed's download-*.tmp files
    /// and package.zip exactly as before. Byte, file-list and hash snapshots are taken first for
    /// the final comparisons.
    /// </summary>
    private static void VerifyResilience(UpdateLayout layout,ActiveVersion active)
    {
        var originalActive=File.ReadAllBytes(layout.ActiveFile);
        var manifest=EvtarelUpdateProtocol.ReadManifest(layout);
        // The offer is built from the local manifest rather than through FetchAsync.
        var offer=new RemoteOffer(manifest,[]);
        var before=Directory.GetFiles(layout.Feed,"download-*.tmp").OrderBy(x=>x).ToArray();
        void Require(bool ok,string detail){if(!ok)throw new InvalidDataException("Resilience check failed: "+detail);}
        var package=Path.Combine(layout.Feed,"package.zip");
        string PackageSha()
        {
            using var stream=File.OpenRead(package);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
        var originalDigest=PackageSha();

        using(var cancel=new CancellationTokenSource())
        {
            cancel.Cancel();
            Require(Throws<OperationCanceledException>(()=>EvtarelRemoteFeed.DownloadAsync(layout,offer,(_,_)=>{},cancel.Token).GetAwaiter().GetResult()),"pre-cancel");
        }
        // The fake body is 81920 zero bytes; every case below is expected to fail before the
        // download is accepted.
        var data=new byte[81920];
        long received=0;
        using(var cancel=new CancellationTokenSource())
        {
            // The progress callback cancels on the first positive byte count, so the check passes
            // only if data arrived and DownloadAsync then threw OperationCanceledException.
            Require(Throws<OperationCanceledException>(()=>EvtarelRemoteFeed.DownloadAsync(layout,offer,(n,_)=>{if(n>0){received=n;cancel.Cancel();}},cancel.Token,()=>new HttpClient(new VerificationHandler(manifest.Size,new MemoryStream(data)))).GetAwaiter().GetResult())&&received>0,"mid-download cancellation");
        }
        Require(Throws<InvalidDataException>(()=>EvtarelRemoteFeed.DownloadAsync(layout,offer,(_,_)=>{},CancellationToken.None,()=>new HttpClient(new VerificationHandler(manifest.Size+1,new MemoryStream(data)))).GetAwaiter().GetResult()),"truncated response");
        Require(Throws<IOException>(()=>EvtarelRemoteFeed.DownloadAsync(layout,offer,(_,_)=>{},CancellationToken.None,()=>new HttpClient(new VerificationHandler(manifest.Size,new InterruptedStream(data)))).GetAwaiter().GetResult()),"connection interrupted");
        // Both the raw bytes of the active file and the parsed ActiveVersion must match the
        // snapshot taken before the failed downloads.
        Require(File.ReadAllBytes(layout.ActiveFile).SequenceEqual(originalActive)&&EvtarelUpdateProtocol.ReadActive(layout)==active,"active pointer unchanged");
        Require(Directory.GetFiles(layout.Feed,"download-*.tmp").OrderBy(x=>x).SequenceEqual(before),"temporary files cleaned");
        Require(PackageSha()==originalDigest,"original cached package unchanged");
        WriteResult(layout,"last-resilience-verify.txt","7/7 local downloader resilience checks passed (pre-cancel, mid-download cancel, truncated response, simulated connection interruption, active pointer, temporary files, cached package).");
    }

    /// <summary>
    /// Exercises the path-based language helpers in a private folder under State, never the real
    /// preference file, with a license.dat sentinel that must survive every step; the folder is
    /// deleted afterwards even on failure.
    /// </summary>
    private static void VerifyLanguageStorage(UpdateLayout layout)
    {
        void Require(bool ok,string name){if(!ok)throw new InvalidDataException("Language check failed: "+name);}
        var directory=Path.Combine(layout.State,"language-verify-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);var file=Path.Combine(directory,"language.txt");
        var licenseFile=Path.Combine(directory,"license.dat");File.WriteAllText(licenseFile,"license-sentinel");
        try
        {
            Require(EvtarelLanguagePreference.LoadFrom(file)=="fr","default FR");
            Require(EvtarelLanguagePreference.SaveTo(file,"en")&&EvtarelLanguagePreference.LoadFrom(file)=="en","save and reload EN");
            Require(EvtarelLanguagePreference.SaveTo(file,"fr")&&EvtarelLanguagePreference.LoadFrom(file)=="fr","save and reload FR");
            // A rejected language must leave the earlier "fr" content in place.
            Require(!EvtarelLanguagePreference.SaveTo(file,"de")&&File.ReadAllText(file)=="fr","reject unsupported language");
            File.WriteAllText(file,"invalid");Require(EvtarelLanguagePreference.LoadFrom(file)=="fr","invalid value fallback");
            // Replacing the file with a same-named directory makes SaveTo's final move fail, so it
            // must return false and still remove its temporary file, which the *.tmp scan checks.
            File.Delete(file);Directory.CreateDirectory(file);
            Require(!EvtarelLanguagePreference.SaveTo(file,"en"),"write failure handled");
            Require(File.ReadAllText(licenseFile)=="license-sentinel","license untouched");
            Require(!Directory.EnumerateFiles(directory,"*.tmp").Any(),"temporary file cleaned");
            WriteResult(layout,"last-language-verify.txt","8/8 language storage checks passed.");
        }
        finally{Directory.Delete(directory,true);}
    }

    private static void VerifyVersion(UpdateLayout layout,string id)
    {
        EvtarelUpdateProtocol.VerifyApp(layout.VersionDirectory(id),layout.Trust.Product,EvtarelUpdateProtocol.VersionOfId(id));
    }

    /// <summary>
    /// Waits up to 30 seconds for the requesting application to exit. A pid that no longer exists
    /// or an exited process counts as closed; a running process whose executable is not Exe(id) is
    /// refused.
    /// </summary>
    private static void WaitForParent(UpdateLayout layout,string id,int pid)
    {
        Process parent;
        try{parent=Process.GetProcessById(pid);}catch(ArgumentException){return;}
        using(parent)
        {
            if(parent.HasExited)return;
            // MainModule throws InvalidOperationException if the process exits between the checks;
            // that case counts as closed, while other failures to read the path propagate.
            try{if(!EvtarelUpdateProtocol.SamePath(parent.MainModule?.FileName??"",layout.Exe(id)))throw new InvalidDataException("The requesting process is not the active application.");}
            catch(InvalidOperationException) when(parent.HasExited){return;}
            if(!parent.WaitForExit(30000))throw new IOException("The application did not close. Update cancelled.");
        }
    }

    private static void EnsureNoOtherInstances(UpdateLayout layout)
    {
        // The trailing separator stops a sibling folder whose name merely starts with the versions
        // folder name from matching.
        var versions=Path.GetFullPath(layout.Versions)+Path.DirectorySeparatorChar;
        foreach(var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(EvtarelUpdateProtocol.ExeName(layout.Trust.Product))))
        {
            using(process)
            {
                // Processes whose path cannot be read, because they exited or access is denied,
                // are skipped rather than blocking.
                string? path=null;try{if(!process.HasExited)path=process.MainModule?.FileName;}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}
                if(path!=null&&Path.GetFullPath(path).StartsWith(versions,StringComparison.OrdinalIgnoreCase))throw new IOException("A EVTAREL application is still running. Close it before continuing.");
            }
        }
    }

    /// <summary>
    /// Every start verifies the version first. The ready variable is removed from the inherited
    /// environment and set only when a token is given, so a plain launch never carries a token from
    /// the installer's own environment.
    /// </summary>
    private static Process StartVersion(UpdateLayout layout,string id,string? ready,string? openYtd=null)
    {
        VerifyVersion(layout,id);
        var start=new ProcessStartInfo(layout.Exe(id)){UseShellExecute=false,WorkingDirectory=layout.VersionDirectory(id)};
        start.Environment.Remove("EVTAREL_UPDATE_LIVE_READY");
        if(ready!=null)start.Environment["EVTAREL_UPDATE_LIVE_READY"]=ready;
        if(openYtd!=null)start.ArgumentList.Add(openYtd);
        return Process.Start(start)??throw new IOException("Unable to start application.");
    }

    /// <summary>
    /// Starts the version with a fresh token and polls State/ready-&lt;token&gt; every 150 ms for
    /// up to 60 seconds. The file must be under 512 bytes and hold exactly
    /// "&lt;pid&gt;|&lt;id&gt;", e.g. "4812|&lt;id&gt;" for process 4812, so a file from another
    /// process or version does not match. After a match the process must stay alive another 1.8
    /// seconds. On any failure the candidate is closed and disposed, and the ready file is deleted
    /// in every case.
    /// </summary>
    private static Process StartAndWaitReady(UpdateLayout layout,string id)
    {
        var token=Guid.NewGuid().ToString("N");
        var readyPath=Path.Combine(layout.State,"ready-"+token);
        var process=StartVersion(layout,id,token);
        try
        {
            var expectedReady=process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)+"|"+id;
            var stopwatch=Stopwatch.StartNew();
            while(stopwatch.Elapsed<TimeSpan.FromSeconds(60))
            {
                if(process.HasExited)throw new IOException("The new application closed before its window was ready.");
                if(File.Exists(readyPath)){
                    EvtarelUpdateProtocol.CheckFile(readyPath);
                    if(new FileInfo(readyPath).Length<512){
                        // A read that collides with the child still writing is retried on the next
                        // poll.
                        string? observed=null;try{observed=File.ReadAllText(readyPath);}catch(IOException){}
                        if(observed==expectedReady){if(process.WaitForExit(1800))throw new IOException("The new application closed during startup.");return process;}
                    }
                }
                Thread.Sleep(150);
            }
            throw new IOException("New application did not confirm startup within 60 seconds.");
        }
        catch
        {
            CloseCandidate(process);process.Dispose();throw;
        }
        finally
        {
            try{if(File.Exists(readyPath))File.Delete(readyPath);}catch{}
        }
    }

    /// <summary>
    /// Asks the process to close through its main window and waits up to 5 seconds; it is not
    /// killed, and errors are ignored because this runs during failure handling.
    /// </summary>
    private static void CloseCandidate(Process process)
    {
        try
        {
            if(!process.HasExited)
            {
                process.CloseMainWindow();process.WaitForExit(5000);
            }
        }
        catch{}
    }

    /// <summary>
    /// An existing file goes through CheckFile and is then overwritten with the UTC time in
    /// round-trip "O" format, " | " and the text.
    /// </summary>
    private static void WriteResult(UpdateLayout layout,string name,string text)
    {
        var path=Path.Combine(layout.State,name);if(File.Exists(path))EvtarelUpdateProtocol.CheckFile(path);
        File.WriteAllText(path,DateTimeOffset.UtcNow.ToString("O")+" | "+text);
    }

    private static void TryWriteResult(UpdateLayout layout,string name,string text)
    {
        try{WriteResult(layout,name,text);}catch{}
    }

    /// <summary>
    /// True only when the action throws TException or a subtype, e.g. TaskCanceledException counts
    /// as OperationCanceledException; false when nothing is thrown. Any other exception passes the
    /// filter uncaught and propagates to the caller.
    /// </summary>
    internal static bool Throws<TException>(Action action)where TException:Exception
    {
        try{action();}catch(Exception error)when(error is TException)
        {
            return true;
        }
        return false;
    }
}
