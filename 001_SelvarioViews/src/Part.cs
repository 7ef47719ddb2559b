using System;
using Microsoft.UI.Xaml;

namespace Selvario.Views;

// A self-refreshing view: re-renders whenever one of its watched Observables changes.
//
// This exists so that a single View (e.g. a Dialog, which is itself a Node) can own
// several independently-refreshing chunks, such as a header or a footer that each
// watch their own Observables.
public sealed class Part : View
{
    private readonly Func<UIElement> build;

    public Part(Func<UIElement> build, params Core.Observable[] watch)
    {
        this.build = build;
        // Each watched Observable triggers a re-render through build; an empty list means the part
        // only repaints when invalidated.
        foreach (var observable in watch) Watch(observable);
    }

    protected override UIElement Build() => build();
}
