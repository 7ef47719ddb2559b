using Microsoft.UI.Xaml;
using Selvario.Core;

namespace Selvario;

/// <summary>The screens the command-line shot modes can render, over a seeded project.</summary>
public static class Fixture
{
    public static UIElement Screen(string name) => throw new NotImplementedException();
    public static ProjectModel Model() => throw new NotImplementedException();
}
