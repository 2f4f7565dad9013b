/*
 * Declares the COM contracts for talking to an ActiveX movie control. These are the dual IFlash
 * interface for playback, properties and scripting calls, and the dispatch-only IFlashEvents
 * interface with four delegate types matching its events. Alongside them are IUnknown-based
 * interfaces for binding, service lookup, windowless activation, view drawing and bind progress
 * callbacks. The two ComImport interfaces describe existing native interfaces; the ComVisible ones
 * are also exposed to COM, so managed objects implementing them can be called from native code.
 * Vtable interfaces depend on method order, and dispatch members depend on their DispIds.
 */
using System;
using System.Runtime.InteropServices;

namespace LorbeVan.Winks {
    /// <summary>
    /// These four delegate types match the parameter lists of the four IFlashEvents methods one to
    /// one, in declaration order.
    /// </summary>
    public delegate void ReadyHandler(int state);
    public delegate void ProgressHandler(int percent);
    public delegate void CommandHandler(string command, string args);
    public delegate void FlashCallHandler(string request);

    /// <summary>
    /// Sequential layout lets ViewPoint pass by value where native code expects a two-int point, as
    /// in QueryHitPoint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]

    public struct ViewPoint { public int X; public int Y; }

    /// <summary>
    /// ComImport interface over IUnknown: the native vtable is reached by method position, so these
    /// three methods must keep this order and these signatures. PreserveSig hands back the raw
    /// HRESULT instead of throwing.
    /// </summary>
    [ComImport,Guid("FC4801A1-2BA9-11CF-A229-00AA003D7352"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ILocalBindHost {
        [PreserveSig] int CreateMoniker([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr context, [MarshalAs(UnmanagedType.Interface)] out object moniker, uint reserved);
        [PreserveSig] int MonikerBindToStorage([MarshalAs(UnmanagedType.Interface)] object moniker, IntPtr context, IntPtr callback, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object storage);
        [PreserveSig] int MonikerBindToObject([MarshalAs(UnmanagedType.Interface)] object moniker, IntPtr context, IntPtr callback, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object storage);
    }
    /// <summary>
    /// Single-method ComImport interface: QueryService asks for a service by GUID and an interface
    /// by IID, returning the HRESULT rather than throwing.
    /// </summary>
    [ComImport,Guid("6D5140C1-7436-11CE-8034-00AA006009FA"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISiteServices { [PreserveSig] int QueryService(ref Guid service, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object value); }
    /// <summary>
    /// Exposed to COM so a managed object can implement it for native callers; being
    /// IUnknown-based, its twelve methods are dispatched by vtable slot and must stay in this
    /// order.
    /// </summary>
    [ComVisible(true),Guid("3AF24292-0C96-11CE-A0CF-00AA00600AB8"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITransparentViewObjectEx {
        /// <summary>
        /// Most parameters are raw IntPtr, so an implementation reads and writes the native
        /// structures and device contexts itself.
        /// </summary>
        [PreserveSig] int Draw(uint aspect, int index, IntPtr aspectData, IntPtr target, IntPtr targetDc, IntPtr dc, IntPtr bounds, IntPtr windowBounds, IntPtr continuation, IntPtr value);
        [PreserveSig] int GetColorSet(uint aspect, int index, IntPtr aspectData, IntPtr target, IntPtr targetDc, out IntPtr palette);
        [PreserveSig] int Freeze(uint aspect, int index, IntPtr aspectData, out uint freeze);
        [PreserveSig] int Unfreeze(uint freeze);
        [PreserveSig] int SetAdvise(uint aspect, uint flags, IntPtr sink);
        [PreserveSig] int GetAdvise(out uint aspect, out uint flags, out IntPtr sink);
        [PreserveSig] int GetExtent(uint aspect, int index, IntPtr target, IntPtr size);
        [PreserveSig] int GetRect(uint aspect, IntPtr rectangle);
        [PreserveSig] int GetViewStatus(out uint status);
        /// <summary>
        /// The point arrives by value as a ViewPoint, while the bounds arrive as a pointer.
        /// </summary>
        [PreserveSig] int QueryHitPoint(uint aspect, IntPtr bounds, ViewPoint point, int hint, out uint hit);
        [PreserveSig] int QueryHitRect(uint aspect, IntPtr bounds, IntPtr location, int hint, out uint hit);
        [PreserveSig] int GetNaturalExtent(uint aspect, int index, IntPtr target, IntPtr targetDc, IntPtr info, IntPtr size);
    }
    /// <summary>
    /// Same vtable rule: eight methods in fixed order, each returning an HRESULT.
    /// </summary>
    [ComVisible(true),Guid("1C2056CC-5EF4-101B-8BC8-00AA003E3B29"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWinkWindowless {
        [PreserveSig] int GetWindow(out IntPtr h);
        [PreserveSig] int ContextSensitiveHelp(int enter);
        [PreserveSig] int InPlaceDeactivate();
        [PreserveSig] int UIDeactivate();
        [PreserveSig] int SetObjectRects(IntPtr position, IntPtr clip);
        [PreserveSig] int ReactivateAndUndo();
        /// <summary>
        /// Window messages are forwarded here with their raw wParam and lParam; the message's
        /// result value goes back through the out parameter.
        /// </summary>
        [PreserveSig] int OnWindowMessage(uint msg, IntPtr w, IntPtr l, out IntPtr result);
        [PreserveSig] int GetDropTarget(out IntPtr target);
    }
    /// <summary>
    /// Callback interface with eight vtable methods in fixed order; text and error strings arrive
    /// as native wide-character strings (LPWStr).
    /// </summary>
    [ComVisible(true),Guid("79EAC9C1-BAF9-11CE-8C82-00AA004BA90B"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAnimationBindCallback {
        [PreserveSig] int OnStartBinding(uint reserved, IntPtr binding);
        [PreserveSig] int GetPriority(out int priority);
        [PreserveSig] int OnLowResource(uint reserved);
        [PreserveSig] int OnProgress(uint progress, uint maximum, uint status, [MarshalAs(UnmanagedType.LPWStr)] string text);
        [PreserveSig] int OnStopBinding(int result, [MarshalAs(UnmanagedType.LPWStr)] string error);
        [PreserveSig] int GetBindInfo(out uint flags, IntPtr info);
        [PreserveSig] int OnDataAvailable(uint flags, uint size, IntPtr format, IntPtr medium);
        [PreserveSig] int OnObjectAvailable(ref Guid iid, IntPtr value);
    }

/// <summary>
/// Dual interface: callers may go through the vtable in declared order or through IDispatch by
/// DispId, so both the member order and every DispId must match the native type library.
/// </summary>
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[Guid("D27CDB6C-AE6D-11CF-96B8-444553540000")]
[ComVisible(true)]
public interface IFlash
{
    /// <summary>
    /// -525 is the standard DISPID_READYSTATE, shared with other ActiveX controls.
    /// </summary>
    [DispId(-525)]
    int ReadyState
    {
        get;
    }

    [DispId(124)]
    int TotalFrames
    {
        get;
    }

    [DispId(125)]
    bool Playing
    {
        // VARIANT_BOOL uses -1 for true and 0 for false; every bool here is marshaled this way, on
        // both accessors of each property and on the bool-returning methods.
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(105)]
    int Quality
    {
        get;
        set;
    }

    [DispId(120)]
    int ScaleMode
    {
        get;
        set;
    }

    [DispId(121)]
    int AlignMode
    {
        get;
        set;
    }

    [DispId(123)]
    int BackgroundColor
    {
        get;
        set;
    }

    [DispId(106)]
    bool Loop
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    /// <summary>
    /// Strings without MarshalAs still marshal as BSTR, the COM default, like the ones marked BStr
    /// explicitly.
    /// </summary>
    [DispId(102)]
    string Movie
    {
        get;
        set;
    }

    [DispId(107)]
    int FrameNum
    {
        get;
        set;
    }

    /// <summary>
    /// Takes four edge coordinates as left, top, right, bottom, not as a position plus size.
    /// </summary>
    [DispId(109)]
    void SetZoomRect([In] int left, [In] int top, [In] int right, [In] int bottom);

    [DispId(118)]
    void Zoom([In] int factor);

    [DispId(119)]
    void Pan([In] int x, [In] int y, [In] int mode);

    [DispId(112)]
    void Play();

    [DispId(113)]
    void Stop();

    [DispId(114)]
    void Back();

    [DispId(115)]
    void Forward();

    [DispId(116)]
    void Rewind();

    [DispId(126)]
    void StopPlay();

    [DispId(127)]
    void GotoFrame([In] int FrameNum);

    [DispId(128)]
    int CurrentFrame();

    [DispId(129)]
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool IsPlaying();

    [DispId(130)]
    int PercentLoaded();

    [DispId(131)]
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool FrameLoaded([In] int FrameNum);

    [DispId(132)]
    int FlashVersion();

    [DispId(133)]
    string WMode
    {
        get;
        set;
    }

    [DispId(134)]
    string SAlign
    {
        get;
        set;
    }

    [DispId(135)]
    bool Menu
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(136)]
    string Base
    {
        get;
        set;
    }

    [DispId(137)]
    string Scale
    {
        get;
        set;
    }

    [DispId(138)]
    bool DeviceFont
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(139)]
    bool EmbedMovie
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(140)]
    string BGColor
    {
        get;
        set;
    }

    [DispId(141)]
    string Quality2
    {
        get;
        set;
    }

    [DispId(142)]
    void LoadMovie([In] int layer, [In] string url);

    /// <summary>
    /// The T-prefixed members each take a BSTR target string first; most then take a frame number,
    /// label or property index.
    /// </summary>
    [DispId(143)]
    void TGotoFrame([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] int FrameNum);

    [DispId(144)]
    void TGotoLabel([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] [MarshalAs(UnmanagedType.BStr)] string label);

    [DispId(145)]
    int TCurrentFrame([In] [MarshalAs(UnmanagedType.BStr)] string target);

    [DispId(146)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string TCurrentLabel([In] [MarshalAs(UnmanagedType.BStr)] string target);

    [DispId(147)]
    void TPlay([In] [MarshalAs(UnmanagedType.BStr)] string target);

    [DispId(148)]
    void TStopPlay([In] [MarshalAs(UnmanagedType.BStr)] string target);

    [DispId(151)]
    void SetVariable([In] [MarshalAs(UnmanagedType.BStr)] string name, [In] [MarshalAs(UnmanagedType.BStr)] string value);

    [DispId(152)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetVariable([In] [MarshalAs(UnmanagedType.BStr)] string name);

    /// <summary>
    /// TSetProperty and TGetProperty carry property values as strings; the Num and AsNumber
    /// variants use double for the same property index.
    /// </summary>
    [DispId(153)]
    void TSetProperty([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] int property, [In] [MarshalAs(UnmanagedType.BStr)] string value);

    [DispId(154)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string TGetProperty([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] int property);

    [DispId(155)]
    void TCallFrame([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] int FrameNum);

    [DispId(156)]
    void TCallLabel([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] [MarshalAs(UnmanagedType.BStr)] string label);

    [DispId(157)]
    void TSetPropertyNum([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] int property, [In] double value);

    [DispId(158)]
    double TGetPropertyNum([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] int property);

    /// <summary>
    /// DispId 172 sits out of numeric order; for late-bound calls the DispId, not the declaration
    /// position, selects the member.
    /// </summary>
    [DispId(172)]
    double TGetPropertyAsNumber([In] [MarshalAs(UnmanagedType.BStr)] string target, [In] int property);

    [DispId(159)]
    string SWRemote
    {
        get;
        set;
    }

    [DispId(170)]
    string FlashVars
    {
        get;
        set;
    }

    [DispId(171)]
    string AllowScriptAccess
    {
        get;
        set;
    }

    [DispId(190)]
    string MovieData
    {
        get;
        set;
    }

    /// <summary>
    /// object marshals as a VARIANT, so any COM-compatible value can be passed.
    /// </summary>
    [DispId(191)]
    object InlineData
    {
        get;
        set;
    }

    [DispId(192)]
    bool SeamlessTabbing
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(193)]
    void EnforceLocalSecurity();

    [DispId(194)]
    bool Profile
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(195)]
    string ProfileAddress
    {
        get;
        set;
    }

    [DispId(196)]
    int ProfilePort
    {
        get;
        set;
    }

    /// <summary>
    /// Sends a request string and receives the reply string synchronously as the call's return
    /// value.
    /// </summary>
    [DispId(198)]
    string CallFunction([In] [MarshalAs(UnmanagedType.BStr)] string request);

    [DispId(199)]
    void SetReturnValue([In] [MarshalAs(UnmanagedType.BStr)] string returnValue);

    [DispId(200)]
    void DisableLocalSecurity();

    [DispId(201)]
    string AllowNetworking
    {
        get;
        set;
    }

    [DispId(202)]
    string AllowFullScreen
    {
        get;
        set;
    }

    /// <summary>
    /// DispIds jump from 202 to 501 here; they follow the type library, not a sequence.
    /// </summary>
    [DispId(501)]
    string AllowFullScreenInteractive
    {
        get;
        set;
    }

    [DispId(502)]
    bool IsDependent
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(503)]
    string BrowserZoom
    {
        get;
        set;
    }
}

/// <summary>
/// Dispatch-only event interface: the native side calls a sink through IDispatch.Invoke by DispId,
/// so method order does not matter here but each DispId must be exact.
/// </summary>
[Guid("D27CDB6D-AE6D-11CF-96B8-444553540000")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[ComVisible(true)]
public interface IFlashEvents
{
    /// <summary>
    /// -609 is the standard DISPID_READYSTATECHANGE.
    /// </summary>
    [DispId(-609)]
    void OnReadyStateChange(int state);

    [DispId(1958)]
    void OnProgress(int percent);

    [DispId(150)]
    void FSCommand(string command, string args);

    /// <summary>
    /// Being void, this event returns nothing to its caller.
    /// </summary>
    [DispId(197)]
    void FlashCall(string request);
}
}
