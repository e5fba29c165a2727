/*
 * Exposes keyed strings as one-way WPF bindings to Translation.Text, which returns L.T for its
 * key. TrExtension creates the binding from XAML, and Localize.Bind sets it on a dependency
 * property in code. Each binding gets its own Translation, which raises PropertyChanged for Text
 * whenever L.Changed fires.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public sealed class Translation : INotifyPropertyChanged
{
    private readonly string key;

    public Translation(string key)
    {
        this.key = key;
        // The handler captures only a weak reference to this instance, so the subscription does
        // not keep a discarded Translation reachable.
        var weak = new WeakReference<Translation>(this);
        System.Action changed = null;
        // If the instance has been collected, the next L.Changed invocation removes this handler,
        // because it captured itself through the changed variable.
        changed = () =>
        {
            if (weak.TryGetTarget(out var target))
                target.PropertyChanged?.Invoke(target, new PropertyChangedEventArgs(nameof(Text)));
            else L.Changed -= changed;
        };
        L.Changed += changed;
    }

    public string Text => L.T(key);
    public event PropertyChangedEventHandler PropertyChanged;
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    private string of;

    public TrExtension(string key) => of = key;

    public override object ProvideValue(System.IServiceProvider serviceProvider) =>
        new Binding(nameof(Translation.Text))
        {
            Source = new Translation(of),
            Mode = BindingMode.OneWay
        }.ProvideValue(serviceProvider);
}

internal static class Localize
{
    public static void Bind(DependencyObject target,
        DependencyProperty property, string text) =>
        BindingOperations.SetBinding(target, property,
            new Binding(nameof(Translation.Text))
            {
                Source = new Translation(text),
                Mode = BindingMode.OneWay
            });
}
