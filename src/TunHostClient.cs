/*
 * Runs the program's own executable elevated as a helper and exchanges length-prefixed JSON
 * requests with it over a named pipe. Start launches the helper with the runas verb and stores the
 * process and a random pipe name; Call needs that shared state, so it only works after Start and
 * until WaitForExit sees the helper quit and clears it. Write and Read frame each message as a
 * four-byte length followed by UTF-8 JSON, and VerifyCore checks two files against fixed SHA-256
 * digests.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarirel
{
    static class TunHostClient
    {
        static Process helper;
        static string pipeName;

        internal static bool MayStartCore(JObject request)
        {
            string action=(string)request["action"];
            // Start and switch requests get the longer 60 s timeout in Call; every other action
            // gets 35 s.
            return action=="start" || action=="switch";
        }

        internal static bool Running
        {
            get { try{return helper!=null && !helper.HasExited;}catch{return false;} }
        }

        internal static async Task Start(CancellationToken token)
        {
            if(Running)return;
            if(!Product.SupportsTun)
                throw new ClientFailure("TUN 模式仅支持 Windows 10 和 Windows 11",false,false);
            string id=Guid.NewGuid().ToString("N");
            // A fresh GUID per launch, 32 hex digits without dashes, keeps the pipe name unique;
            // Call connects to this same name.
            pipeName="QuarirelTun."+id;
            using(Process parent=Process.GetCurrentProcess())
            {
            string path=typeof(TunHostClient).Assembly.Location;
                // Passes the current user's SID, this process's id and UTC start ticks, and the
                // GUID as separate arguments.
                ProcessStartInfo start=new ProcessStartInfo(path,"--tun-helper "+WindowsIdentity.GetCurrent().User.Value+" "+
                    parent.Id+" "+parent.StartTime.ToUniversalTime().Ticks+" "+id)
                {
                    UseShellExecute=true,
                    Verb="runas",
                    WindowStyle=ProcessWindowStyle.Hidden
                };
                // Runs on a worker thread because Process.Start can block on the elevation prompt;
                // with shell execute it may return null, which is checked below.
                try { helper=await Task.Run(()=>Process.Start(start)); }
                catch(Win32Exception ex) when(ex.NativeErrorCode==1223)
                {
                    // Win32 error 1223 is the cancelled code raised when the elevation prompt is
                    // declined.
                    throw new ClientFailure("已取消管理员授权，TUN 未开启",false,false);
                }
            }
            if(helper==null)
                throw new ClientFailure("无法启动 TUN 辅助进程",false,false);
            token.ThrowIfCancellationRequested();
        }

        internal static async Task<JObject> Call(JObject request,CancellationToken token)
        {
            if(!Running)
                throw new ClientFailure("TUN 辅助进程未运行",false,false);
            // The linked source fires on either the caller's token or the timeout set on the next
            // line.
            using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(token))
            using(var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,
                PipeOptions.Asynchronous,TokenImpersonationLevel.Impersonation))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(MayStartCore(request)?60:35));
                try{
                    await pipe.ConnectAsync(10000,timeout.Token);
                    await Write(pipe,request,timeout.Token);
                    JObject response=await Read(pipe,timeout.Token);
                    if((bool?)response["ok"] != true)
                    {
                        // switchFailed maps to FastSwitchFailure, carrying the helper's
                        // originalUsable flag.
                        if((bool?)response["switchFailed"]==true)
                            throw new FastSwitchFailure((bool?)response["originalUsable"]==true,
                                new IOException("TUN API switch failed"));
                        throw new ClientFailure((string)response["error"]??"TUN 操作失败",false,false);
                    }
                    return response;
                }
                catch(OperationCanceledException) when(!token.IsCancellationRequested){
                    // Only cancellations caused by the timeout become this failure; caller
                    // cancellation propagates unchanged.
                    throw new ClientFailure("TUN 响应超时，请重试",false,false);
                }
            }
        }

        internal static async Task WaitForExit()
        {
            if(helper==null)return;
            // Waits up to 8 s on a worker thread; on timeout helper is kept so a later call can
            // wait again.
            bool exited=await Task.Run(()=>helper.WaitForExit(8000));
            if(!exited)
                throw new ClientFailure("TUN 尚未完全停止，请稍后重试",false,false);
            helper.Dispose();helper=null;
        }

        internal static async Task Write(Stream pipe,JObject json,CancellationToken token)
        {
            byte[] bytes=Validation.Utf8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            if(bytes.Length>4194304)throw new IOException("TUN message too large");
            // BitConverter uses machine byte order, little-endian on Windows x86 and x64, so both
            // ends of the pipe must agree on it.
            byte[] prefix=BitConverter.GetBytes(bytes.Length);
            await pipe.WriteAsync(prefix,0,prefix.Length,token);
            await pipe.WriteAsync(bytes,0,bytes.Length,token);
            await pipe.FlushAsync(token);
        }

        internal static async Task<JObject> Read(Stream pipe,CancellationToken token)
        {
            byte[] prefix=new byte[4];
            await ReadExactly(pipe,prefix,token);
            int length=BitConverter.ToInt32(prefix,0);
            // Two bytes is the smallest JSON object, {}; anything above 4 MiB is refused before
            // the buffer is allocated.
            if(length<2 || length>4194304)throw new IOException("Invalid TUN message length");
            byte[] bytes=new byte[length];
            await ReadExactly(pipe,bytes,token);
            return Validation.Json(bytes);
        }

        static async Task ReadExactly(Stream pipe,byte[] bytes,CancellationToken token)
        {
            int offset=0;
            while(offset<bytes.Length)
            {
                int read=await pipe.ReadAsync(bytes,offset,bytes.Length-offset,token);
                // Pipe reads may return fewer bytes than asked, so this loops; zero means the
                // other end closed.
                if(read==0)throw new EndOfStreamException();
                offset+=read;
            }
        }

        internal static string Quote(string value)
        {
            // Applies Windows command-line quoting, where backslashes are doubled only before a
            // quote or the closing quote: a"b becomes "a\"b" and C:\x\ becomes "C:\x\\".
            StringBuilder result=new StringBuilder("\"");
            int backslashes=0;
            foreach(char c in value)
            {
                if(c=='\\'){backslashes++;continue;}
                if(c=='"')result.Append('\\',backslashes*2+1).Append('"');
                else result.Append('\\',backslashes).Append(c);
                backslashes=0;
            }
            return result.Append('\\',backslashes*2).Append('"').ToString();
        }

        internal static void VerifyCore(string core,string driver)
        {
            using(SHA256 sha=SHA256.Create())
            {
                // Digests are uppercase hex without dashes, so the comparison is exact; the core
                // is hashed first and a mismatch there skips hashing the driver.
                Func<string,string> HashFile=path=>{
                    using(FileStream stream=File.OpenRead(path))
                        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
                };
                if(HashFile(core)!="3113558D3DF29F96F2A4F9FAD6A278497F672EDCF4E520E225A277AB888EC15D" ||
                    HashFile(driver)!="E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE")
                    throw new IOException("Core or Wintun checksum mismatch");
            }
        }
    }
}
