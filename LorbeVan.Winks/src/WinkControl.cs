/*
 * Lets a COM host drive SWF animations through the IFlash interface, with the animation played by
 * script in a WebView2 page served from the local web folder. Movie bytes from a file, a loopback
 * HTTP URL or the host's client site are checked, copied into web/assets under a random name, and
 * passed to window.sv.load once the page posts "ready". The page's JSON messages then set the
 * ready state, raise events and start a 50 ms timer; each tick captures a PNG preview of the page
 * and hands it to a TransparentWinkSurface. The control's own window is masked to an empty region,
 * and the web view is moved into the renderer before initialization. Host reads, writes and calls
 * go through Get, Put and Call, which keep a few values in fields and the rest in a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LorbeVan.Winks
{
    [Guid("2AAAF269-D2D6-45E9-A314-44770A5F054E"), ComDefaultInterface(typeof(IFlash)), ProgId("LorbeVan.WinkControlOverlay"), ClassInterface(ClassInterfaceType.None), ComVisible(true), ComSourceInterfaces(typeof(IFlashEvents))]
    public class WinkControl : UserControl, IFlash, ICustomQueryInterface, ITransparentViewObjectEx, IWinkWindowless
    {
        /// <summary>
        /// Answers one interface id with a pointer for IWinkWindowless and leaves every other id to
        /// the default COM lookup. CustomQueryInterfaceMode.Ignore stops
        /// Marshal.GetComInterfaceForObject from calling back into this method, which would
        /// otherwise recurse.
        /// </summary>
        public CustomQueryInterfaceResult GetInterface(ref Guid iid, out IntPtr ptr)
        {
            ptr = IntPtr.Zero;
            Log("QueryInterface " + iid.ToString());
            if (iid == new Guid("00000113-0000-0000-C000-000000000046"))
            {
                ptr = Marshal.GetComInterfaceForObject(this, typeof(IWinkWindowless), CustomQueryInterfaceMode.Ignore);
                Log("Extended in-place interface supplied");
                return CustomQueryInterfaceResult.Handled;
            }
            return CustomQueryInterfaceResult.NotHandled;
        }

        public event ReadyHandler OnReadyStateChange;
        public event ProgressHandler OnProgress;
        public event CommandHandler FSCommand;
        public event FlashCallHandler FlashCall;

        /// <summary>
        /// Holds property values without a dedicated field, plus script variables stored under a
        /// "variable:" prefix by SetVariable. The constructor seeds WMode and Loop.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly WebView2 view = new WebView2();
        private readonly OffscreenWinkRenderer renderer = new OffscreenWinkRenderer();
        private readonly Timer renderTimer = new Timer();
        /// <summary>
        /// The folder holding this assembly; the log, the WebView2 profile, the web folder and the
        /// preview image are all placed under it.
        /// </summary>
        private readonly string root = Path.GetDirectoryName(typeof(WinkControl).Assembly.Location);
        /// <summary>
        /// The source the host assigned, such as a full local path or an absolute URI. Get returns
        /// it for "Movie", and an empty value means no movie has been requested yet.
        /// </summary>
        private string movie = "";
        /// <summary>
        /// The sv-winks.local URL of the copied SWF that LoadCurrent hands to the page script.
        /// </summary>
        private string virtualMovie = "";
        public WinkControl()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Log("Control constructed");
            view.Dock = DockStyle.Fill;
            view.DefaultBackgroundColor = Color.Transparent;
            Controls.Add(view);
            // A 50 ms interval gives about 20 capture attempts per second. Frames are only drawn
            // once the page reports "loaded" and the surface exists.
            renderTimer.Interval = 50;
            renderTimer.Tick += CaptureFrame;
            values["WMode"] = "transparent"; values["Loop"] = false;
        }
        private void Log(string s)
        {
            // Logging must never throw into COM callers, so any file error is swallowed.
            try { File.AppendAllText(Path.Combine(root, "control.log"), DateTime.UtcNow.ToString("o") + " " + s + Environment.NewLine); } catch { }
        }
        [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int l,int t,int r,int b);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
        [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr h,IntPtr r,bool redraw);
        [DllImport("urlmon.dll")] static extern int CreateAsyncBindCtx(uint reserved,[MarshalAs(UnmanagedType.Interface)] IAnimationBindCallback callback,IntPtr formats,out IBindCtx context);
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // An empty region leaves the native window with no visible area. On success Windows
            // takes ownership of the region, so it is deleted only when SetWindowRgn returns 0.
            var r=CreateRectRgn(0,0,0,0); if(SetWindowRgn(Handle,r,false)==0) DeleteObject(r);
            Log("Initial native surface masked before loading");
        }
        /// <summary>
        /// Painting is suppressed in both handlers, so the control itself draws nothing.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }
        protected override void OnLoad(EventArgs e)
        {
            Log("Overlay OnLoad");
            base.OnLoad(e);
            try
            {
                // Adding the view to renderer removes it from this control's Controls, because a
                // WinForms control has a single parent. The renderer is sized to match before Init
                // starts WebView2.
                renderer.Controls.Add(view);
                renderer.ClientSize = ClientSize;
                renderer.Show();
                Init();
            }
            catch (Exception ex) { Log("OVERLAY INIT ERROR " + ex); }
        }
        /// <summary>
        /// Set when the page posts "ready"; after that, a movie that is accepted is loaded at once
        /// instead of waiting.
        /// </summary>
        bool htmlReady;
        bool starting;
        TransparentWinkSurface surface;
        /// <summary>
        /// Ready state reported to the host: 0 after an error or a blocked movie, 1 once bytes are
        /// accepted, 4 after the page reports "loaded".
        /// </summary>
        int ready;
        int frames;
        int frame;
        bool playing;
        /// <summary>
        /// async void, so exceptions never reach the caller and are logged here. The starting flag
        /// makes later calls no-ops, even after a failure.
        /// </summary>
        async void Init()
        {
            if (starting) return;
            starting = true;
            try
            {
                // Browser data goes into a WebViewProfile folder next to the assembly.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "WebViewProfile"));
                await view.EnsureCoreWebView2Async(environment);
                // A blocked movie may have been accepted during the await; in that case the page
                // is never configured or navigated.
                if (blockedBackground || IsDisposed) return;
                view.CoreWebView2.Settings.AreDevToolsEnabled = false; view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false; view.CoreWebView2.Settings.IsStatusBarEnabled = false; view.CoreWebView2.Settings.IsWebMessageEnabled = true;
                view.CoreWebView2.SetVirtualHostNameToFolderMapping("sv-winks.local", Path.Combine(root, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
                view.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                view.CoreWebView2.WebResourceRequested += (s,a)=>{ Uri u; if(Uri.TryCreate(a.Request.Uri,UriKind.Absolute,out u)&&u.Scheme!="data"&&u.Scheme!="blob"&&u.Host!="sv-winks.local") a.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(),403,"Blocked",""); };
                // Navigation is cancelled for any URI that fails to parse or whose host is not
                // sv-winks.local; together with the blocked new windows, this keeps the page on
                // the virtual host.
                view.CoreWebView2.NavigationStarting += (s,a)=>{Uri u; if(!Uri.TryCreate(a.Uri,UriKind.Absolute,out u)||u.Host!="sv-winks.local")a.Cancel=true;};
                view.CoreWebView2.NewWindowRequested += (s,a)=>a.Handled=true;
                view.CoreWebView2.WebMessageReceived += (s,a)=>Message(a.WebMessageAsJson);
                view.CoreWebView2.Navigate("https://sv-winks.local/index.html"); Log("WebView initialized");
            }
            catch (Exception ex){Log("INIT ERROR "+ex.Message);ready=0;}
        }
        /// <summary>
        /// Each web message is a JSON object with a "type" field. "ready" marks the page usable and
        /// loads a pending movie; "loaded" sets ready to 4, creates the surface once, starts
        /// capture and raises OnProgress(100) and OnReadyStateChange(4). "fscommand" is forwarded
        /// to FSCommand, and "error" resets ready to 0. A missing key or bad JSON throws and is
        /// logged.
        /// </summary>
        private void Message(string text)
        {
            try
            {
                var message = json.Deserialize<Dictionary<string,object>>(text);
                var type = Convert.ToString(message["type"]);
                if (type=="ready"){htmlReady=true; if (movie!="")LoadCurrent();}
                else if (type=="loaded"){ready=4;playing=true;
                    if (surface==null) surface=new TransparentWinkSurface(this);
                    renderTimer.Start();
                    Log("Animation loaded"); if (OnProgress!=null)OnProgress(100); if(OnReadyStateChange!=null)OnReadyStateChange(4);}
                else if (type=="fscommand"){
                    var command = Convert.ToString(message["command"]); var args = Convert.ToString(message["args"]);
                    Log("FSCommand " + command + " subscribers=" + (FSCommand==null?0:FSCommand.GetInvocationList().Length));
                    // A "quit" command ends rendering once. surfaceEnded stops CaptureFrame, and
                    // renderer disposal is posted through BeginInvoke rather than run inline.
                    // Later quits skip both the cleanup and the FSCommand event.
                    if (command.Equals("quit", StringComparison.OrdinalIgnoreCase))
                    {
                        if (surfaceEnded) return;
                        surfaceEnded=true;
                        playing=false;
                        renderTimer.Stop();
                        if (surface!=null) surface.Dispose();
                        Log("Animation ended once; transparent surface hidden");
                        if (renderer.IsHandleCreated)renderer.BeginInvoke((Action)(()=>renderer.Dispose()));
                    }
                    if (FSCommand!=null) FSCommand(command,args);
                }
                else if (type=="error"){ready=0;Log("PLAYER ERROR "+Convert.ToString(message["message"]));}
            }
            catch(Exception e){Log("MESSAGE ERROR "+e.Message);}
        }
        /// <summary>
        /// Gives the host this control's window handle.
        /// </summary>
        int IWinkWindowless.GetWindow(out IntPtr h)
        {
            h = Handle;
            return 0;
        }

        int IWinkWindowless.ContextSensitiveHelp(int e)
        {
            return 0;
        }

        int IWinkWindowless.InPlaceDeactivate()
        {
            return 0;
        }

        int IWinkWindowless.UIDeactivate()
        {
            return 0;
        }

        /// <summary>
        /// p points at four consecutive 32-bit ints: left, top, right and bottom. Width and height
        /// are at least 1, so left 10 and right 10 give width 1. The second rectangle is ignored.
        /// </summary>
        int IWinkWindowless.SetObjectRects(IntPtr p, IntPtr c)
        {
            if (p != IntPtr.Zero)
            {
                int left=Marshal.ReadInt32(p), top=Marshal.ReadInt32(p,4), right=Marshal.ReadInt32(p,8), bottom=Marshal.ReadInt32(p,12);
                SetBounds(left,top,Math.Max(1,right-left),Math.Max(1,bottom-top));
            }
            return 0;
        }

        int IWinkWindowless.ReactivateAndUndo()
        {
            return -2147467263;
        }

        /// <summary>
        /// Returns 1 with a zero result for every window message, without acting on any of them.
        /// </summary>
        int IWinkWindowless.OnWindowMessage(uint m, IntPtr w, IntPtr l, out IntPtr result)
        {
            result = IntPtr.Zero;
            return 1;
        }

        int IWinkWindowless.GetDropTarget(out IntPtr t)
        {
            t=IntPtr.Zero;
            return -2147467263;
        }

        /// <summary>
        /// Draw does nothing and reports success, because frames reach the screen through
        /// surface.Draw in CaptureFrame.
        /// </summary>
        int ITransparentViewObjectEx.Draw(uint a, int i, IntPtr av, IntPtr t, IntPtr td, IntPtr dc, IntPtr b, IntPtr wb, IntPtr c, IntPtr v)
        {
            return 0;
        }

        int ITransparentViewObjectEx.GetColorSet(uint a, int i, IntPtr av, IntPtr t, IntPtr dc, out IntPtr p)
        {
            p=IntPtr.Zero;
            return -2147467263;
        }

        int ITransparentViewObjectEx.Freeze(uint a, int i, IntPtr av, out uint f)
        {
            f=0;
            return -2147467263;
        }

        int ITransparentViewObjectEx.Unfreeze(uint f)
        {
            return 0;
        }

        int ITransparentViewObjectEx.SetAdvise(uint a, uint f, IntPtr s)
        {
            return 0;
        }

        int ITransparentViewObjectEx.GetAdvise(out uint a, out uint f, out IntPtr s)
        {
            a=1;
            f=0;
            s=IntPtr.Zero;
            return 0;
        }

        /// <summary>
        /// Writes width and height scaled by 2540/96 into two ints at size, with each side at least
        /// 1 pixel first. A 96-pixel width becomes 2540 and a 0-pixel width becomes 26. A null
        /// pointer returns an error code and writes nothing.
        /// </summary>
        private int ViewExtent(IntPtr size)
        {
            if (size==IntPtr.Zero)return -2147024809;
            Marshal.WriteInt32(size,(int)(Math.Max(1,Width)*2540.0/96));
            Marshal.WriteInt32(size,4,(int)(Math.Max(1,Height)*2540.0/96));
            return 0;
        }

        int ITransparentViewObjectEx.GetExtent(uint a, int i, IntPtr t, IntPtr size)
        {
            return ViewExtent(size);
        }

        /// <summary>
        /// Same 2540/96 scaling as ViewExtent, written as a rectangle from 0,0, but without the
        /// 1-pixel minimum, so a zero size gives 0.
        /// </summary>
        int ITransparentViewObjectEx.GetRect(uint a, IntPtr r)
        {
            if (r==IntPtr.Zero) return -2147024809;
            Marshal.WriteInt32(r,0);
            Marshal.WriteInt32(r,4,0);
            Marshal.WriteInt32(r,8,(int)(Width*2540.0/96));
            Marshal.WriteInt32(r,12,(int)(Height*2540.0/96));
            return 0;
        }

        int ITransparentViewObjectEx.GetViewStatus(out uint status)
        {
            status=8u;
            Log("Native transparent view status");
            return 0;
        }

        /// <summary>
        /// Both hit tests report hit 0 for every point and rectangle.
        /// </summary>
        int ITransparentViewObjectEx.QueryHitPoint(uint a, IntPtr b, ViewPoint p, int h, out uint hit)
        {
            hit=0;
            return 0;
        }

        int ITransparentViewObjectEx.QueryHitRect(uint a, IntPtr b, IntPtr r, int h, out uint hit)
        {
            hit=0;
            return 0;
        }

        int ITransparentViewObjectEx.GetNaturalExtent(uint a, int i, IntPtr t, IntPtr dc, IntPtr info, IntPtr size)
        {
            return ViewExtent(size);
        }
        /// <summary>
        /// capturing blocks overlapping captures, because the async tick can run again before the
        /// previous await finishes. surfaceEnded is set once by the "quit" command.
        /// </summary>
        bool capturing,surfaceEnded;
        int capturedFrames;
        /// <summary>
        /// Set when AcceptBytes rejects a movie by its digest. Init and LoadCurrent then do
        /// nothing.
        /// </summary>
        bool blockedBackground;
        /// <summary>
        /// Keeps the bind callback referenced from a field while the bind context created for it is
        /// in use.
        /// </summary>
        AnimationBindCallback retainedCallback;
        async void CaptureFrame(object sender,EventArgs args)
        {
            // Skips the tick while a capture is still running, after quit or dispose, before
            // WebView2 exists, or before the surface is created.
            if(capturing||surfaceEnded||IsDisposed||view.IsDisposed||view.CoreWebView2==null||surface==null)return;
            capturing = true;
            try
            {
                // Keeps renderer the same size as this control, so captured frames follow resizes.
                if (renderer.ClientSize != ClientSize && Width > 0 && Height > 0) renderer.ClientSize = ClientSize;
                using (var stream=new MemoryStream())
                {
                    await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,stream);
                    // The control may have been disposed or ended during the capture, so the frame
                    // is dropped.
                    if (surfaceEnded || IsDisposed) return;
                    stream.Position=0;
                    using(var image=new Bitmap(stream))
                    {
                        surface.Draw(image);capturedFrames++;
                        // On the tenth frame only, saves the frame as overlay-preview.png and logs
                        // the alpha of the top-left pixel and the size.
                        if(capturedFrames==10){image.Save(Path.Combine(root,"overlay-preview.png"),System.Drawing.Imaging.ImageFormat.Png);Log("Overlay capture alpha corner="+image.GetPixel(0,0).A+" width="+image.Width+" height="+image.Height);}
                    }
                }
            }catch(Exception ex){Log("OVERLAY ERROR "+ex.Message);renderTimer.Stop();}
            finally{capturing=false;}
        }
        protected override void Dispose(bool disposing)
        {
            // Stops the timer before disposing the surface, so no tick can draw onto a disposed
            // surface.
            if(disposing){renderTimer.Stop();renderTimer.Dispose();if(surface!=null)surface.Dispose();if(!renderer.IsDisposed)renderer.Dispose();}
            base.Dispose(disposing);
        }
        /// <summary>
        /// Empty or whitespace input clears the movie and returns. Non-file absolute URIs go to the
        /// client-site path when they are http on port 80 with a specific host and a path of digits
        /// only, such as /123. Other http loopback URIs go to the loopback download. Anything else
        /// that is not a file throws. File URIs and relative paths are resolved to full paths,
        /// limited to 16 MiB, and must start with F, C or Z followed by "WS".
        /// </summary>
        private void SetMovie(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) { Log("Movie empty initialization"); movie=""; return; }
            Uri uri;
            var path = value;
            if (Uri.TryCreate(value,UriKind.Absolute,out uri)) Log("Movie source scheme=" + uri.Scheme + " host=" + uri.Host + " port=" + uri.Port + " loopback=" + uri.IsLoopback + " path=" + uri.AbsolutePath);
            else Log("Movie source relative=" + Path.GetFileName(value));
            if (Uri.TryCreate(value,UriKind.Absolute,out uri))
            {
                if (!uri.IsFile)
                {
                    if (uri.Scheme=="http" && uri.Host=="nonexistant.msn.microsoft.com" && uri.Port==80 && System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath,"^/[0-9]+$"))
                    {
                        // Returns after the client-site bind; errors from it are logged there and
                        // rethrown to the caller.
                        LoadFromClientSite(uri); return;
                    }
                    if (uri.Scheme=="http" && uri.IsLoopback)
                    {
                        // LoadLoopback is async void, so this returns before the download finishes
                        // and its errors never reach the caller.
                        LoadLoopback(uri); return;
                    }
                    throw new COMException("Only local animations are accepted",unchecked((int)0x80070005));
                }
                path = uri.LocalPath;
            }
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new COMException("Animation file absent",unchecked((int)0x80070002));
            // 16*1024*1024 is 16,777,216 bytes; the same cap applies to the client-site and
            // loopback downloads.
            var source = new FileInfo(path); if (source.Length > 16*1024*1024) throw new COMException("Animation too large",unchecked((int)0x80070057));
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length<12||(bytes[0]!='F'&&bytes[0]!='C'&&bytes[0]!='Z')||bytes[1]!='W'||bytes[2]!='S') throw new COMException("Invalid SWF",unchecked((int)0x80070057));
            movie=path; AcceptBytes(bytes);
        }
        /// <summary>
        /// Rejects bytes whose SHA-256 equals one fixed digest, setting blockedBackground and
        /// leaving ready at 0. Other bytes are validated again, because the client-site and
        /// loopback paths skip the check in SetMovie. The frame count is read and the bytes are
        /// written as a new randomly named .swf, so each call leaves a new file in web/assets. The
        /// host gets OnReadyStateChange(1), and the page loads the movie at once if it is ready.
        /// </summary>
        private void AcceptBytes(byte[] bytes)
        {
            using(var sha=SHA256.Create()) if(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","")=="1C32077E883B1D5EF25E6E4E29D9BE16D2ACF063A6E22CCACE9EC31D78057AF1")
            {
                blockedBackground=true;ready=0;playing=false;Log("Incompatible conversation background suppressed; native plain background retained");return;
            }
            if (bytes.Length<12||(bytes[0]!='F'&&bytes[0]!='C'&&bytes[0]!='Z')||bytes[1]!='W'||bytes[2]!='S') throw new COMException("Invalid SWF",unchecked((int)0x80070057));
            frame=0;ready=1;frames=FrameCount(bytes);
            var assets = Path.Combine(root,"web","assets"); Directory.CreateDirectory(assets);
            var name = Guid.NewGuid().ToString("N")+".swf"; File.WriteAllBytes(Path.Combine(assets,name),bytes);
            virtualMovie="https://sv-winks.local/assets/"+name;
            if(OnReadyStateChange!=null)OnReadyStateChange(1);
            Log("Movie accepted; frames=" + frames);
            if(htmlReady)LoadCurrent();
        }
        /// <summary>
        /// Finds Control's non-public IOleObject.GetClientSite implementation by reflection to get
        /// the host's client site. It asks that site's service provider for a bind service, trying
        /// two service ids, creates a moniker for the URI and binds it to storage with an async
        /// bind context. The bytes come either from the callback or by reading the returned stream.
        /// Any failure is logged and rethrown, and the finally block releases every COM object that
        /// was obtained.
        /// </summary>
        void LoadFromClientSite(Uri uri)
        {
            object service=null,moniker=null,block=null;IBindCtx context=null;IntPtr contextPointer=IntPtr.Zero;
            try
            {
                var methods=typeof(Control).GetMethods(BindingFlags.Instance|BindingFlags.NonPublic);
                MethodInfo getClient=null;foreach(var method in methods)if(method.Name.EndsWith("IOleObject.GetClientSite")){getClient=method;break;}
                if(getClient==null)throw new NotSupportedException("Client site accessor absent");
                var site=getClient.Invoke(this,null);
                if(site==null)throw new IOException("No native client site");
                var provider=site as ISiteServices;
                if(provider==null)throw new IOException("Client site has no IServiceProvider");
                var moniker_service=new Guid("FC4801A1-2BA9-11CF-A229-00AA003D7352");
                var result=unchecked((int)0x80004002);
                // Stops at the first id that gives a success code and a service. If both fail, the
                // last HRESULT is thrown below.
                foreach(var id in new[]{"FC4801A0-2BA9-11CF-A229-00AA003D7352","FC4801A1-2BA9-11CF-A229-00AA003D7352"})
                {
                    var guid=new Guid(id);
                    result=provider.QueryService(ref guid,ref moniker_service,out service);
                    Log("Local bind service " + id + " HR=" + result.ToString("X8"));
                    if(result>=0&&service!=null)break;
                }
                Marshal.ThrowExceptionForHR(result);
                var host=(ILocalBindHost)service;
                result=host.CreateMoniker(uri.AbsoluteUri,IntPtr.Zero,out moniker,0);
                Log("Local CreateMoniker HR=" + result.ToString("X8"));
                Marshal.ThrowExceptionForHR(result);
                var callback=new AnimationBindCallback(s=>Log(s));
                retainedCallback=callback;
                Marshal.ThrowExceptionForHR(CreateAsyncBindCtx(0,callback,IntPtr.Zero,out context));
                contextPointer=Marshal.GetComInterfaceForObject(context,typeof(IBindCtx));
                var streamGuid=new Guid("0000000C-0000-0000-C000-000000000046");
                // The requested interface id matches the IStream cast below. The callback may
                // already hold the data when this returns.
                result=host.MonikerBindToStorage(moniker,contextPointer,IntPtr.Zero,ref streamGuid,out block);
                Log("Local BindToStorage HR=" + result.ToString("X8"));
                Marshal.ThrowExceptionForHR(result);
                // Bytes delivered through the callback are used first; in that case the returned
                // stream is never read.
                if(callback.Bytes!=null){movie=uri.AbsoluteUri;AcceptBytes(callback.Bytes);Log("Internal Messenger callback animation loaded");GC.KeepAlive(callback);return;}
                if(block==null)throw new IOException("No animation returned: "+callback.Error);
                var stream=(IStream)block;
                using(var output=new MemoryStream())
                {
                    var read=Marshal.AllocHGlobal(4);
                    try
                    {
                        var buffer=new byte[8192];
                        // IStream.Read writes the number of bytes read into the unmanaged int at
                        // read. The count is reset to 0 before each call, so a call that reports
                        // nothing ends the loop. The loop reads 8 KB at a time and throws once the
                        // total would go past 16 MiB.
                        while(true)
                        {
                            Marshal.WriteInt32(read,0);
                            stream.Read(buffer,buffer.Length,read);
                            var count=Marshal.ReadInt32(read);
                            if(count==0)break;
                            if(output.Length+count>16*1024*1024)throw new IOException("Internal animation too large");
                            output.Write(buffer,0,count);
                        }
                    }
                    finally{Marshal.FreeHGlobal(read);}
                    movie=uri.AbsoluteUri;AcceptBytes(output.ToArray());Log("Internal Messenger animation loaded; bytes="+output.Length);
                }
            }
            catch(Exception ex){Log("INTERNAL BIND ERROR "+ex.GetType().Name+": "+ex.Message);throw;}
            finally
            {
                // The pointer from GetComInterfaceForObject holds its own reference, so it is
                // released separately from the runtime wrapper.
                if(contextPointer!=IntPtr.Zero)Marshal.Release(contextPointer);
                if(context!=null&&Marshal.IsComObject(context))Marshal.ReleaseComObject(context);
                foreach(var item in new[]{block,moniker,service})if(item!=null&&Marshal.IsComObject(item))Marshal.ReleaseComObject(item);
            }
        }
        /// <summary>
        /// Fetches a loopback URL with no proxy, no redirects and 5-second timeouts. Any status
        /// other than 200 throws, so an unfollowed redirect is treated as an error. The body is
        /// capped at 16 MiB.
        /// </summary>
        private sealed class LocalHttpDownloader
        {public Uri uri;
         public byte[] Download(){
                var request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=5000;request.ReadWriteTimeout=5000;
                using(var response=(System.Net.HttpWebResponse)request.GetResponse()){if(response.StatusCode!=System.Net.HttpStatusCode.OK)throw new IOException("Unexpected local HTTP status");
                using(var source=response.GetResponseStream())using(var output=new MemoryStream()){var buffer=new byte[8192];int count;while((count=source.Read(buffer,0,buffer.Length))>0){if(output.Length+count>16*1024*1024)throw new IOException("Local animation too large");output.Write(buffer,0,count);}return output.ToArray();}}
         }
        }
        /// <summary>
        /// ready is set to 1 and movie is recorded before the download begins. The download runs on
        /// the thread pool, and the code after the await continues in the caller's context. Any
        /// failure resets ready to 0 and is only logged.
        /// </summary>
        async void LoadLoopback(Uri uri)
        {
            ready=1;movie=uri.AbsoluteUri;
            try
            {
                var downloader=new LocalHttpDownloader();downloader.uri=uri;
                var bytes=await Task.Run(downloader.Download);
                if(!IsDisposed)
                {
                    AcceptBytes(bytes);
                    Log("Local HTTP animation loaded; bytes="+bytes.Length);
                }
            }
            catch(Exception ex){ready=0;Log("LOCAL HTTP ERROR "+ex.GetType().Name+": "+ex.Message);}
        }
        /// <summary>
        /// Reads the SWF frame count, returning 0 for Z-signed files and on any error. For C files,
        /// the 8-byte header and the 2-byte zlib header are skipped before inflating. For F files,
        /// the 8-byte header is dropped. The first 5 bits give the bit width of the size rectangle;
        /// after the rectangle come a 2-byte frame rate and then the count. For a first byte of
        /// 0x78, bits is 15, the rectangle takes (5+60+7)/8 = 9 bytes, and the count is the
        /// little-endian ushort at offset 11.
        /// </summary>
        private static int FrameCount(byte[] b)
        {
            try
            {
                byte[] swf;
                if(b[0]=='C')using(var source=new MemoryStream(b,10,b.Length-10))using(var deflate=new DeflateStream(source,CompressionMode.Decompress))using(var target=new MemoryStream()){deflate.CopyTo(target);swf=target.ToArray();}
                else if(b[0]=='F'){swf=new byte[b.Length-8];Buffer.BlockCopy(b,8,swf,0,swf.Length);}
                else return 0;
                int bits=swf[0]>>3,bytes=(5+4*bits+7)/8;return BitConverter.ToUInt16(swf,bytes+2);
            }catch{return 0;}
        }
        /// <summary>
        /// Both arguments are JSON-serialized, so the URL and loop flag become script literals.
        /// Loop is false unless the host has set it.
        /// </summary>
        void LoadCurrent()
        {
            if(blockedBackground)return;
            Run("window.sv.load("+json.Serialize(virtualMovie)+","+json.Serialize((values.ContainsKey("Loop")&&(bool)values["Loop"]))+")");
        }
        /// <summary>
        /// Marshals to the UI thread with BeginInvoke when needed. The script runs without waiting,
        /// so results and script errors are not observed, and nothing runs before WebView2 exists.
        /// </summary>
        private void Run(string code)
        {
            if (IsDisposed||view.IsDisposed)return;
            if (InvokeRequired){BeginInvoke((Action)(()=>Run(code)));return;}
            if (view.CoreWebView2!=null)view.CoreWebView2.ExecuteScriptAsync(code);
        }
        /// <summary>
        /// Movie, ReadyState, TotalFrames, Playing and FrameNum come from fields; every other key
        /// comes from the dictionary. A missing value gives "" for strings and the type's default
        /// otherwise, and Convert.ChangeType converts the stored value to T.
        /// </summary>
        T Get<T>(string key)
        {
            Log("Get " + key);
            object value=null;
            switch(key){case"Movie":value=movie;break;case"ReadyState":value=ready;break;case"TotalFrames":value=frames;break;case"Playing":value=playing;break;case"FrameNum":value=frame;break;default:values.TryGetValue(key,out value);break;}
            if(value==null)return typeof(T)==typeof(string)?(T)(object)"":default(T);
            return (T)Convert.ChangeType(value,typeof(T));
        }
        /// <summary>
        /// Movie, Playing and FrameNum update fields and the page; other keys are stored.
        /// AllowNetworking accepts only "none", and InlineData and MovieData always throw.
        /// </summary>
        void Put(string key,object value)
        {
            Log("Set " + key);
            if(key=="Movie")SetMovie((string)value);
            else if(key=="Playing"){playing=(bool)value;Run(playing?"window.sv.play()":"window.sv.pause()");}
            else if(key=="FrameNum"){frame=(int)value;Run("window.sv.frame("+frame+")");}
            else{if(key=="AllowNetworking"&&Convert.ToString(value)!="none")throw new COMException("External networking disabled",unchecked((int)0x80070005));if(key=="InlineData"||key=="MovieData")throw new COMException("Embedded stream loading not implemented",unchecked((int)0x80004001));values[key]=value;}
        }
        /// <summary>
        /// Handles a fixed set of operations by name and throws for every other name. That includes
        /// several that IFlash forwards here, such as Zoom, Pan, Back, Forward, TGotoFrame,
        /// CallFunction and SetReturnValue. PercentLoaded is all-or-nothing: 100 only at ready
        /// state 4.
        /// </summary>
        object Call(string name,object[] a)
        {
            Log("Call " + name);
            switch(name)
            {
                case "Play":case "TPlay":playing=true;Run("window.sv.play()");return null;
                case "Stop":case "StopPlay":case "TStopPlay":playing=false;Run("window.sv.pause()");return null;
                case "Rewind":frame=0;Run("window.sv.frame(0)");return null;
                case "GotoFrame":frame=(int)a[0];Run("window.sv.frame("+frame+")");return null;
                case "CurrentFrame":case "TCurrentFrame":return frame;
                case "IsPlaying":return playing;
                case "PercentLoaded":return ready==4?100:0;
                case "FrameLoaded":return ready==4;
                case "FlashVersion":return 536870912;
                case "LoadMovie":SetMovie((string)a[1]);return null;
                case "SetVariable":values["variable:"+a[0]]=a[1];return null;
                // Reads the value stored by SetVariable under the same "variable:" key, returning
                // "" when the name was never set.
                case "GetVariable":object r;return values.TryGetValue("variable:"+a[0],out r)?Convert.ToString(r):"";
                case "EnforceLocalSecurity":return null;
                case "DisableLocalSecurity":throw new COMException("Local security remains enforced",unchecked((int)0x80070005));
                default:throw new COMException("Unsupported Flash operation: "+name,unchecked((int)0x80004001));
            }
        }
        /// <summary>
        /// Each IFlash property maps to Get or Put with its own name as the key, so properties
        /// without a field are kept in the dictionary and read back unchanged.
        /// </summary>
        int IFlash.ReadyState{get{return Get<int>("ReadyState");}}
        int IFlash.TotalFrames{get{return Get<int>("TotalFrames");}}
        bool IFlash.Playing{get{return Get<bool>("Playing");}set{Put("Playing",value);}}
        int IFlash.Quality{get{return Get<int>("Quality");}set{Put("Quality",value);}}
        int IFlash.ScaleMode{get{return Get<int>("ScaleMode");}set{Put("ScaleMode",value);}}
        int IFlash.AlignMode{get{return Get<int>("AlignMode");}set{Put("AlignMode",value);}}
        int IFlash.BackgroundColor{get{return Get<int>("BackgroundColor");}set{Put("BackgroundColor",value);}}
        bool IFlash.Loop{get{return Get<bool>("Loop");}set{Put("Loop",value);}}
        string IFlash.Movie{get{return Get<string>("Movie");}set{Put("Movie",value);}}
        int IFlash.FrameNum{get{return Get<int>("FrameNum");}set{Put("FrameNum",value);}}
        /// <summary>
        /// Each IFlash method forwards to Call with its own name and arguments packed in an array.
        /// Methods that return a value cast Call's result.
        /// </summary>
        void IFlash.SetZoomRect(int left,int top,int right,int bottom){Call("SetZoomRect",new object[]{left,top,right,bottom});}
        void IFlash.Zoom(int factor){Call("Zoom",new object[]{factor});}
        void IFlash.Pan(int x,int y,int mode){Call("Pan",new object[]{x,y,mode});}
        void IFlash.Play(){Call("Play",new object[0]);}
        void IFlash.Stop(){Call("Stop",new object[0]);}
        void IFlash.Back(){Call("Back",new object[0]);}
        void IFlash.Forward(){Call("Forward",new object[0]);}
        void IFlash.Rewind(){Call("Rewind",new object[0]);}
        void IFlash.StopPlay(){Call("StopPlay",new object[0]);}
        void IFlash.GotoFrame(int FrameNum){Call("GotoFrame",new object[]{FrameNum});}
        int IFlash.CurrentFrame(){return (int)Call("CurrentFrame",new object[0]);}
        bool IFlash.IsPlaying(){return (bool)Call("IsPlaying",new object[0]);}
        int IFlash.PercentLoaded(){return (int)Call("PercentLoaded",new object[0]);}
        bool IFlash.FrameLoaded(int FrameNum){return (bool)Call("FrameLoaded",new object[]{FrameNum});}
        int IFlash.FlashVersion(){return (int)Call("FlashVersion",new object[0]);}
        string IFlash.WMode{get{return Get<string>("WMode");}set{Put("WMode",value);}}
        string IFlash.SAlign{get{return Get<string>("SAlign");}set{Put("SAlign",value);}}
        bool IFlash.Menu{get{return Get<bool>("Menu");}set{Put("Menu",value);}}
        string IFlash.Base{get{return Get<string>("Base");}set{Put("Base",value);}}
        string IFlash.Scale{get{return Get<string>("Scale");}set{Put("Scale",value);}}
        bool IFlash.DeviceFont{get{return Get<bool>("DeviceFont");}set{Put("DeviceFont",value);}}
        bool IFlash.EmbedMovie{get{return Get<bool>("EmbedMovie");}set{Put("EmbedMovie",value);}}
        string IFlash.BGColor{get{return Get<string>("BGColor");}set{Put("BGColor",value);}}
        string IFlash.Quality2{get{return Get<string>("Quality2");}set{Put("Quality2",value);}}
        void IFlash.LoadMovie(int layer,string url){Call("LoadMovie",new object[]{layer,url});}
        void IFlash.TGotoFrame(string target,int FrameNum){Call("TGotoFrame",new object[]{target,FrameNum});}
        void IFlash.TGotoLabel(string target,string label){Call("TGotoLabel",new object[]{target,label});}
        int IFlash.TCurrentFrame(string target){return (int)Call("TCurrentFrame",new object[]{target});}
        string IFlash.TCurrentLabel(string target){return (string)Call("TCurrentLabel",new object[]{target});}
        void IFlash.TPlay(string target){Call("TPlay",new object[]{target});}
        void IFlash.TStopPlay(string target){Call("TStopPlay",new object[]{target});}
        void IFlash.SetVariable(string name,string value){Call("SetVariable",new object[]{name,value});}
        string IFlash.GetVariable(string name){return (string)Call("GetVariable",new object[]{name});}
        void IFlash.TSetProperty(string target,int property,string value){Call("TSetProperty",new object[]{target,property,value});}
        string IFlash.TGetProperty(string target,int property){return (string)Call("TGetProperty",new object[]{target,property});}
        void IFlash.TCallFrame(string target,int FrameNum){Call("TCallFrame",new object[]{target,FrameNum});}
        void IFlash.TCallLabel(string target,string label){Call("TCallLabel",new object[]{target,label});}
        void IFlash.TSetPropertyNum(string target,int property,double value){Call("TSetPropertyNum",new object[]{target,property,value});}
        double IFlash.TGetPropertyNum(string target,int property){return (double)Call("TGetPropertyNum",new object[]{target,property});}
        double IFlash.TGetPropertyAsNumber(string target,int property){return (double)Call("TGetPropertyAsNumber",new object[]{target,property});}
        string IFlash.SWRemote{get{return Get<string>("SWRemote");}set{Put("SWRemote",value);}}
        string IFlash.FlashVars{get{return Get<string>("FlashVars");}set{Put("FlashVars",value);}}
        string IFlash.AllowScriptAccess{get{return Get<string>("AllowScriptAccess");}set{Put("AllowScriptAccess",value);}}
        string IFlash.MovieData{get{return Get<string>("MovieData");}set{Put("MovieData",value);}}
        object IFlash.InlineData{get{return Get<object>("InlineData");}set{Put("InlineData",value);}}
        bool IFlash.SeamlessTabbing{get{return Get<bool>("SeamlessTabbing");}set{Put("SeamlessTabbing",value);}}
        void IFlash.EnforceLocalSecurity(){Call("EnforceLocalSecurity",new object[0]);}
        bool IFlash.Profile{get{return Get<bool>("Profile");}set{Put("Profile",value);}}
        string IFlash.ProfileAddress{get{return Get<string>("ProfileAddress");}set{Put("ProfileAddress",value);}}
        int IFlash.ProfilePort{get{return Get<int>("ProfilePort");}set{Put("ProfilePort",value);}}
        /// <summary>
        /// CallFunction and SetReturnValue reach Call's default case, so they always throw.
        /// </summary>
        string IFlash.CallFunction(string request){return (string)Call("CallFunction",new object[]{request});}
        void IFlash.SetReturnValue(string returnValue){Call("SetReturnValue",new object[]{returnValue});}
        /// <summary>
        /// Always throws, because Call refuses DisableLocalSecurity.
        /// </summary>
        void IFlash.DisableLocalSecurity(){Call("DisableLocalSecurity",new object[0]);}
        string IFlash.AllowNetworking{get{return Get<string>("AllowNetworking");}set{Put("AllowNetworking",value);}}
        string IFlash.AllowFullScreen{get{return Get<string>("AllowFullScreen");}set{Put("AllowFullScreen",value);}}
        string IFlash.AllowFullScreenInteractive{get{return Get<string>("AllowFullScreenInteractive");}set{Put("AllowFullScreenInteractive",value);}}
        bool IFlash.IsDependent{get{return Get<bool>("IsDependent");}set{Put("IsDependent",value);}}
        string IFlash.BrowserZoom{get{return Get<string>("BrowserZoom");}set{Put("BrowserZoom",value);}}
    }
}
