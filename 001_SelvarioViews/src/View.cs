using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

/// A screen or component.
public abstract class View : UserControl
{
    /// <summary>
    /// Records which build handed a child on; 0, the default, matches no build because build
    /// numbers start at 1.
    /// </summary>
    static readonly DependencyProperty KeptByProperty =
        DependencyProperty.RegisterAttached("KeptBy", typeof(int), typeof(View), new PropertyMetadata(0));

    /// <summary>
    /// True while a rebuild is queued, so further invalidations before it runs add nothing.
    /// </summary>
    bool pending;
    object lastSignature;
    /// <summary>
    /// -1 so the first SizeChanged always counts as crossing a breakpoint.
    /// </summary>
    int band = -1;
    int build;
    int lastBuild;
    static int builds;

    protected abstract UIElement Build();

    /// Everything has to rebuild, because every brush does.
    public static event Action ThemeChanged;

    protected View()
    {
        Loaded += (_, _) =>
        {
            // First load builds; a reload only rebuilds if the signature moved while it was off
            // screen.
            if (Content == null) Invalidate(); else Refresh();
        };

        // Crossing a breakpoint rebuilds from scratch instead of re-laying
        // out the old one.
        SizeChanged += (_, e) =>
        {
            var b = Band(e.NewSize.Width);
            if (b != band) { band = b; Invalidate(); }
        };

        // The reference, not the View: a function that names `this` would
        // keep this one — and through it the tree it built and every
        // observable it was watching — for the life of the process.
        Weakly(h => ThemeChanged += h, h => ThemeChanged -= h, v => v.Invalidate());

        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }

    /// A component declares the objects it reads.
    protected void Watch(Observable o)
        => Weakly(h => o.Changed += h, h => o.Changed -= h, v => v.Refresh());

    // A closure that names `this` would keep the View alive; this one holds
    // it weakly and unsubscribes once it's gone.
    void Weakly(Action<Action> Add, Action<Action> Remove, Action<View> Run)
    {
        // The handler holds the View weakly and removes itself the first time it fires after the
        // View is collected.
        var me = new WeakReference<View>(this);
        Action h = null;
        h = () =>
        {
            if (me.TryGetTarget(out var v)) Run(v);
            else Remove(h);
        };
        Add(h);
    }

    /// Everything Build reads, and nothing else.
    protected virtual object Signature() => null;

    public void Update() => Refresh();

    void Refresh()
    {
        // The equality comparison runs here, before anything is posted.
        var signature = Signature();
        // A null signature means "can't tell", so it always rebuilds; equal signatures skip the
        // rebuild.
        if (signature != null && Equals(signature, lastSignature)) return;
        Invalidate();
    }

    /// The horizontal size class.
    protected virtual int Band(double width) => 0;

    /// A child this build hands on elsewhere: marked with the build, so the
    /// next rebuild detaches it instead of releasing it with the rest.
    protected T Keep<T>(T e) where T : FrameworkElement
    {
        // Tagged with the build in progress; Kept compares against lastBuild after that build
        // finishes.
        e.SetValue(KeptByProperty, build);

        // Take it out of whatever holds it now, too.
        switch (e.Parent ?? Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(e))
        {
            case Panel p: p.Children.Remove(e); break;
            case Border b: b.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
        return e;
    }

    /// <summary>
    /// lastBuild is 0 until the first build completes, so nothing counts as kept before then.
    /// </summary>
    bool Kept(object o)
        => lastBuild != 0
            && o is FrameworkElement e
            && e.GetValue(KeptByProperty) is int i
            && i == lastBuild;

    void Release(object node)
    {
        switch (node)
        {
            case Panel p:
                // Backwards so RemoveAt doesn't shift the children still to visit.
                for (var i = p.Children.Count - 1; i >= 0; i--)
                {
                    var c = p.Children[i];
                    Release(c);
                    if (Kept(c)) p.Children.RemoveAt(i);
                }
                break;
            case Border b:
                Release(b.Child);
                if (Kept(b.Child)) b.Child = null;
                break;
            case Viewbox v:
                Release(v.Child);
                if (Kept(v.Child)) v.Child = null;
                break;
            // A nested View owns its own tree and releases it when it rebuilds, so it isn't walked
            // here.
            case View:
                break;
            case UserControl u:
                Release(u.Content);
                if (Kept(u.Content)) u.Content = null;
                break;
            case ContentControl c:
                Release(c.Content);
                if (Kept(c.Content)) c.Content = null;
                break;
        }
    }

    /// Coalesced: a store notifies once per property, and a rebuild per write
    /// would lay the tree out again several times in a row.
    public void Invalidate()
    {
        if (pending) return;
        pending = true;

        // Runs on the next dispatcher turn, so every write in the same turn shares one rebuild; a
        // failing Build is logged and leaves pending cleared so a later change can retry.
        DispatcherQueue.TryEnqueue(() => { pending = false; try { BuildNow(); } catch (Exception ex) { Log.Error($"building {GetType().Name}", ex); } });
    }

    public void BuildNow()
    {
        // Which of our controls held focus, and where the caret was.
        var focused = (XamlRoot != null ? FocusManager.GetFocusedElement(XamlRoot) : null) as Control;
        // Focus outside this View is not ours to restore.
        if (focused != null && !Holds(focused)) focused = null;
        var caret = focused is TextBox t ? (t.SelectionStart, t.SelectionLength) : (0, 0);

        // Kept children are detached before the new tree takes them; releasing them would tear out
        // what the new build still uses.
        if (Kept(Content)) Content = null; else Release(Content);

        lastSignature = Signature();
        // With no width yet, MinValue makes the first real size count as a band change.
        band = ActualWidth > 0 ? Band(ActualWidth) : int.MinValue;
        // Build numbers are global so a child kept by one View never matches another View's
        // lastBuild.
        build = ++builds;
        Content = Build();
        lastBuild = build;

        if (focused == null) return;

        var landed = XamlRoot != null ? FocusManager.GetFocusedElement(XamlRoot) : null;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (focused.XamlRoot is not { } root || !Holds(focused)) return;
            // Gives up if the focused control already has focus again, or if the user moved focus
            // since the rebuild.
            if (FocusManager.GetFocusedElement(root) is var now && (ReferenceEquals(now, focused) || !ReferenceEquals(now, landed))) return;

            // Only if focus is still where the rebuild left it.
            focused.Focus(FocusState.Programmatic);
            // Puts the caret and selection back where they were before the rebuild.
            if (focused is TextBox tb) tb.Select(caret.Item1, caret.Item2);
        });
    }

    bool Holds(DependencyObject e)
    {
        for (var d = e; d != null; d = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d))
            if (ReferenceEquals(d, this)) return true;
        return false;
    }

    /// A theme change takes everything down and lays it back up.
    public static void RebuildAll() => ThemeChanged?.Invoke();
}
