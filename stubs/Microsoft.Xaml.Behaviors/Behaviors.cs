/*
 * Plain stand-in, for compiling only, of the three Microsoft.Xaml.Behaviors.Wpf types the plug-in's
 * windows use; WPF does not run under Mono, so nothing here is ever attached.
 */
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerBase : DependencyObject { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DefaultTriggerAttribute : Attribute
    {
        public DefaultTriggerAttribute(Type targetType, Type triggerType, object parameter) { }
    }

    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }
        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }
    }
}
