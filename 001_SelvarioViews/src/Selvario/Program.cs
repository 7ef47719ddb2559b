using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Selvario;

/// <summary>The program's entry: there is no XAML compiler here to write it, so it is written out.</summary>
public static class Program
{
    [STAThread]
    static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            // Observables made off the UI thread raise their changes here.
            Core.Observable.Main = context;
            _ = new App();
        });
    }
}

/// <summary>The XAML type information the compiler would write: WinUI's own controls, which
/// XamlControlsResources and every control template look up through the application.</summary>
public partial class App : IXamlMetadataProvider
{
    // Made on first use, as the compiler's own provider is, once the application is up.
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? controls;
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider Controls => controls ??= new();

    public IXamlType GetXamlType(Type type) => Controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => Controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => Controls.GetXmlnsDefinitions();

    /// <summary>The application resources: the WinUI control styles, and the bare button style
    /// every Press takes (a surface with no chrome of its own).</summary>
    void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources["Bare"] = XamlReader.Load("""
            <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
              <Setter Property="Padding" Value="0"/>
              <Setter Property="BorderThickness" Value="0"/>
              <Setter Property="Background" Value="Transparent"/>
              <Setter Property="UseSystemFocusVisuals" Value="True"/>
              <Setter Property="Template">
                <Setter.Value>
                  <ControlTemplate TargetType="Button">
                    <ContentPresenter Background="{TemplateBinding Background}" CornerRadius="{TemplateBinding CornerRadius}"
                      Padding="{TemplateBinding Padding}" Content="{TemplateBinding Content}"
                      HorizontalContentAlignment="{TemplateBinding HorizontalContentAlignment}"
                      VerticalContentAlignment="{TemplateBinding VerticalContentAlignment}"/>
                  </ControlTemplate>
                </Setter.Value>
              </Setter>
            </Style>
            """);
    }
}
