using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Braneto.Linux;

/// <summary>
/// The Objective-C runtime, for what Photino has no call for on macOS: messages sent by selector name, a class's
/// methods added to, and the few Cocoa values (strings, rectangles) those take and give.
/// </summary>
/// <remarks>
/// objc_msgSend is declared once for each signature it is called with, since arm64 passes arguments by their types
/// and not as varargs. A rectangle is four doubles: returned in registers on arm64, through memory (objc_msgSend_stret)
/// on x86-64.
/// </remarks>
[SupportedOSPlatform("macos")]
internal static class MacObjC
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";
    private const string WebKit = "/System/Library/Frameworks/WebKit.framework/WebKit";

    /// <summary>NSBackingStoreBuffered, the only backing a window has now.</summary>
    private const nuint Buffered = 2;

    /// <summary>A rectangle in Cocoa's points, its origin at the bottom left.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly record struct Rect(double X, double Y, double Width, double Height);

    /// <summary>A point in Cocoa's points.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly record struct Point(double X, double Y);

    /// <summary>Loads the frameworks whose classes are looked up by name; Photino has loaded them already.</summary>
    public static void Load()
    {
        NativeLibrary.Load(AppKit);
        NativeLibrary.Load(WebKit);
    }

    /// <summary>The class of that name, or zero where there is none.</summary>
    public static nint Class(string name) => objc_getClass(name);

    /// <summary>The class <paramref name="instance"/> is an instance of.</summary>
    public static nint ClassOf(nint instance) => instance == nint.Zero ? nint.Zero : object_getClass(instance);

    public static nint Sel(string name) => sel_registerName(name);

    public static nint Send(nint receiver, string selector) => Message(receiver, Sel(selector));

    public static nint Send(nint receiver, string selector, nint argument) => Message(receiver, Sel(selector), argument);

    public static nint Send(nint receiver, string selector, nint first, nint second) =>
        Message(receiver, Sel(selector), first, second);

    public static nint Send(nint receiver, string selector, nint first, double second) =>
        Message(receiver, Sel(selector), first, second);

    public static nint Send(nint receiver, string selector, nint first, nint second, nint third, nint fourth) =>
        Message(receiver, Sel(selector), first, second, third, fourth);

    public static nint Send(nint receiver, string selector, bool argument) => Message(receiver, Sel(selector), argument);

    public static nint Send(nint receiver, string selector, double argument) => Message(receiver, Sel(selector), argument);

    public static nint Send(nint receiver, string selector, float argument) => Message(receiver, Sel(selector), argument);

    public static bool SendBool(nint receiver, string selector) => MessageBool(receiver, Sel(selector));

    public static bool SendBool(nint receiver, string selector, nint argument) => MessageBool(receiver, Sel(selector), argument);

    public static double SendDouble(nint receiver, string selector) => MessageDouble(receiver, Sel(selector));

    public static Point SendPoint(nint receiver, string selector) => MessagePoint(receiver, Sel(selector));

    public static Rect SendRect(nint receiver, string selector)
    {
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
        {
            return MessageRect(receiver, Sel(selector));
        }

        MessageRectStret(out var rect, receiver, Sel(selector));
        return rect;
    }

    /// <summary>Moves and sizes a window, and redraws it.</summary>
    public static void SetFrame(nint window, Rect frame) => MessageFrame(window, Sel("setFrame:display:"), frame, true);

    /// <summary>A new window, from <c>alloc</c>, with this content rectangle and style.</summary>
    public static nint InitWindow(nint allocated, Rect frame, nuint style) =>
        MessageInitWindow(allocated, Sel("initWithContentRect:styleMask:backing:defer:"), frame, style, Buffered, false);

    /// <summary>A new web view, from <c>alloc</c>, with this frame and configuration.</summary>
    public static nint InitWithFrame(nint allocated, Rect frame, nint configuration) =>
        MessageInitView(allocated, Sel("initWithFrame:configuration:"), frame, configuration);

    /// <summary>Gives a class the method for <paramref name="selector"/>, in place of the one the class has itself.</summary>
    /// <param name="implementation">A delegate kept alive for as long as the class is used.</param>
    /// <param name="types">The method's Objective-C type encoding.</param>
    public static void AddMethod(nint type, string selector, Delegate implementation, string types) =>
        class_replaceMethod(type, Sel(selector), Marshal.GetFunctionPointerForDelegate(implementation), types);

    /// <summary>An NSString of the text.</summary>
    public static nint NsString(string text)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(text);
        try
        {
            return Message(Class("NSString"), Sel("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>The text of an NSString; null for nil.</summary>
    public static string? Text(nint nsString) =>
        nsString == nint.Zero ? null : Marshal.PtrToStringUTF8(Message(nsString, Sel("UTF8String")));

    [DllImport(ObjC)]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC)]
    private static extern nint object_getClass(nint instance);

    [DllImport(ObjC)]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC)]
    private static extern nint class_replaceMethod(nint type, nint selector, nint implementation,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string types);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector, nint argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector, nint first, nint second);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector, nint first, double second);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector, nint first, nint second, nint third, nint fourth);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector, double argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Message(nint receiver, nint selector, float argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MessageBool(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MessageBool(nint receiver, nint selector, nint argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern double MessageDouble(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern Point MessagePoint(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern Rect MessageRect(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern void MessageRectStret(out Rect result, nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MessageFrame(nint receiver, nint selector, Rect frame,
        [MarshalAs(UnmanagedType.I1)] bool display);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MessageInitWindow(nint receiver, nint selector, Rect frame, nuint style, nuint backing,
        [MarshalAs(UnmanagedType.I1)] bool defer);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint MessageInitView(nint receiver, nint selector, Rect frame, nint configuration);
}
