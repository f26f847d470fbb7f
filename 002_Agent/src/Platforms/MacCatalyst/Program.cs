/*
 * Starts the Mac Catalyst app and adds a macOS menu-bar status item and fixed-then-resizable
 * window sizing. Main hands control to UIKit with AppDelegate, which builds the MAUI app.
 * MacStatusItem drives AppKit classes by name through raw objc_msgSend calls. Update maps an
 * AgentStatus through TrayText into the icon, the two info rows and the tooltip. Menu clicks come
 * back through exported selectors on the same object and are forwarded to TrayActions.
 * SceneDelegate pins the first window to Size, then a one-shot timer widens the limits.
 */
using System.Runtime.InteropServices;
using com.dalderix.Agent.Core;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using UIKit;

namespace com.dalderix.Agent;

[Register(nameof(AppDelegate))]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

public class Program
{
    static void Main(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}

/// <summary>The native NSStatusItem: a single item with a live state symbol
/// and a menu with Open / Sync Now / Send Diagnostics / Quit, written as
/// AppKit calls through objc_msgSend.</summary>
[Register("NVStatusItemTarget")]
public sealed class MacStatusItem : NSObject, ITrayIcon
{
    private const string LibObjC = "/usr/lib/libobjc.dylib";

    private readonly TrayActions _actions;
    /// <summary>
    /// Retained in the constructor; the button, headline and detail handles are looked up from it
    /// or added to its menu.
    /// </summary>
    private readonly nint _statusItem;
    private readonly nint _button;
    private readonly nint _headline;
    private readonly nint _detail;
    /// <summary>
    /// Null until the constructor's first SetImage, so that call always sets an image.
    /// </summary>
    private TrayState? _shownState;

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint a, nint b);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint a, nint b, nint c);

    /// <summary>
    /// Separate overloads give objc_msgSend the exact native signature: a double argument for the
    /// status item length and a byte for Objective-C BOOL.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendDouble(nint receiver, nint selector, double a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendBool(nint receiver, nint selector, byte a);

    private static nint Sel(string name) => ObjCRuntime.Selector.GetHandle(name);

    private static nint Cls(string name) => ObjCRuntime.Class.GetHandle(name);

    public MacStatusItem(TrayActions actions)
    {
        _actions = actions;
        // Loads AppKit into the process so the NSStatusBar class lookup below can find it; a zero
        // handle means it is still absent.
        ObjCRuntime.Dlfcn.dlopen(
            "/System/Library/Frameworks/AppKit.framework/AppKit",
            0);

        if (Cls("NSStatusBar") == nint.Zero)
        {
            throw new PlatformNotSupportedException("AppKit's NSStatusBar isn't available");
        }

        var statusBar = Send(Cls("NSStatusBar"), Sel("systemStatusBar"));
        // Autorelease-pool vs status item lifetime: retain it so ARC/the
        // pool can never free it out from under us.
        _statusItem = Send(
            SendDouble(statusBar, Sel("statusItemWithLength:"), -1 /* variable */),
            Sel("retain"));
        _button = Send(_statusItem, Sel("button"));

        var menu = Send(Send(Cls("NSMenu"), Sel("alloc")), Sel("init"));
        // Without this, AppKit would recompute enabled states itself and the setEnabled: calls in
        // AddItem would not hold.
        SendBool(menu, Sel("setAutoenablesItems:"), 0);
        // Headline and detail are disabled, actionless rows used as status text; Update rewrites
        // their titles.
        _headline = AddItem(menu, "DaldeRix", action: null);
        _detail = AddItem(menu, "", action: null);
        Send(menu, Sel("addItem:"), Send(Cls("NSMenuItem"), Sel("separatorItem")));
        AddItem(menu, "Open DaldeRix…", "openWindow:");
        AddItem(menu, "Sync Now", "syncNow:");
        AddItem(menu, "Send Diagnostics…", "sendDiagnostics:");
        Send(menu, Sel("addItem:"), Send(Cls("NSMenuItem"), Sel("separatorItem")));
        AddItem(menu, "Quit DaldeRix", "quit:");
        // Attaching the menu makes a click on the status item open it.
        Send(_statusItem, Sel("setMenu:"), menu);

        SetImage(TrayState.Ok);
    }

    private nint AddItem(nint menu, string title, string? action)
    {
        using var titleString = new NSString(title);
        using var key = new NSString("");
        // Items with an action get this object's native handle as target, so AppKit calls the
        // Export method whose selector matches the action string.
        var item = Send(
            Send(Cls("NSMenuItem"), Sel("alloc")),
            Sel("initWithTitle:action:keyEquivalent:"),
            titleString.Handle,
            action is null ? nint.Zero : Sel(action),
            key.Handle);
        if (action is null)
        {
            SendBool(item, Sel("setEnabled:"), 0);
        }
        else
        {
            Send(item, Sel("setTarget:"), Handle);
        }

        Send(menu, Sel("addItem:"), item);
        return item;
    }

    private static void SetTitle(nint item, string title)
    {
        using var s = new NSString(title);
        Send(item, Sel("setTitle:"), s.Handle);
    }

    private void SetImage(TrayState state)
    {
        // Update runs on every status change; this skips rebuilding the image when the state is
        // unchanged.
        if (_shownState == state)
        {
            return;
        }

        _shownState = state;
        // Ok and any other unlisted state show the checkmark drive symbol.
        var symbol = state switch
        {
            TrayState.Busy => "arrow.triangle.2.circlepath",
            TrayState.Attention => "exclamationmark.triangle",
            _ => "externaldrive.badge.checkmark",
        };
        using var name = new NSString(symbol);
        using var label = new NSString("DaldeRix");
        var image = Send(
            Cls("NSImage"),
            Sel("imageWithSystemSymbolName:accessibilityDescription:"),
            name.Handle,
            label.Handle);
        Send(_button, Sel("setImage:"), image);
    }

    public void Update(AgentStatus status)
    {
        SetImage(TrayText.State(status));
        SetTitle(_headline, TrayText.Headline(status));
        var detail = TrayText.Detail(status);
        SetTitle(_detail, detail ?? "");
        // When TrayText.Detail returns null the row is emptied and hidden rather than removed, so
        // the stored handle stays valid.
        SendBool(_detail, Sel("setHidden:"), (byte)(detail is null ? 1 : 0));
        using var tooltip = new NSString(TrayText.Tooltip(status));
        Send(_button, Sel("setToolTip:"), tooltip.Handle);
    }

    /// <summary>Unhides and activates the shared NSApplication.</summary>
    public static void ActivateApp()
    {
        var app = Send(Cls("NSApplication"), Sel("sharedApplication"));
        // Zero is passed as a nil sender.
        Send(app, Sel("unhide:"), 0);
        Send(app, Sel("activate"));
    }

    public static void HideApp()
    {
        Send(Send(Cls("NSApplication"), Sel("sharedApplication")), Sel("hide:"), 0);
    }

    public static void Terminate()
    {
        Send(Send(Cls("NSApplication"), Sel("sharedApplication")), Sel("terminate:"), 0);
    }

    /// <summary>
    /// These selector strings must match those given to AddItem; a mismatch leaves the menu item
    /// with no receiver.
    /// </summary>
    [Export("openWindow:")]
    public void OpenWindow(NSObject? sender) => _actions.Open();

    [Export("syncNow:")]
    public void SyncNow(NSObject? sender) => _actions.SyncNow();

    /// <summary>
    /// SendDiagnostics is optional; when it is null the click does nothing.
    /// </summary>
    [Export("sendDiagnostics:")]
    public void SendDiagnostics(NSObject? sender) => _actions.SendDiagnostics?.Invoke();

    [Export("quit:")]
    public void Quit(NSObject? sender) => _actions.Quit();
}

[Register(nameof(SceneDelegate))]
public class SceneDelegate : MauiUISceneDelegate
{
    /// <summary>The window's size at launch, held fixed until it has shown.</summary>
    public static readonly CoreGraphics.CGSize Size = new(640, 620);

    public static readonly CoreGraphics.CGSize MinimumSize = new(520, 460);

    public override void WillConnect(
        UIScene scene,
        UISceneSession session,
        UISceneConnectionOptions connectionOptions)
    {
        base.WillConnect(scene, session, connectionOptions);

        // Scenes that are not window scenes, or that lack size restrictions, keep the default
        // sizing.
        if (scene is not UIWindowScene window || window.SizeRestrictions is not { } limits)
        {
            return;
        }

        // Equal minimum and maximum fix the window at 640 by 620 while it first shows.
        limits.MinimumSize = limits.MaximumSize = Size;

        // One second after launch, loosen the limits and let the user resize.
        Foundation.NSTimer.CreateScheduledTimer(
            1,
            (_) =>
            {
                // The timer runs this once; afterwards the window can range from 520 by 460 up to
                // 1600 by 1400.
                limits.MinimumSize = MinimumSize;
                limits.MaximumSize = new CoreGraphics.CGSize(1600, 1400);
            });
    }
}
