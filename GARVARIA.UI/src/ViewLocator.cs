/*
 * Maps a view model to a control by swapping "ViewModel" for "View" in its full type name and
 * instantiating that type from the App assembly. Match accepts only ViewModelBase instances.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TextBlock = Avalonia.Controls.TextBlock;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // Every occurrence is replaced, so GARVARIA.UI.ViewModels.MainViewModel becomes
        // GARVARIA.UI.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var assemblyName = typeof(App).Assembly.GetName().Name;
        var type = Type.GetType(name + ", " + assemblyName);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
