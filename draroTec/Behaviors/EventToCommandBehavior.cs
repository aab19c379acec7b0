/*
 * Runs Command whenever a named event of the attached view fires. On attach it looks up the event
 * by reflection, builds a delegate of that event's own handler type over OnEvent and subscribes
 * it. On detach it removes that same delegate. The behavior copies the view's BindingContext so
 * that a Command binding resolves against the view model.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace draroTec.Behaviors
{
    /// <summary>
    /// Runs Command when the view raises the event named EventName. The parameter is a list of the
    /// sender and the event args, which the view models read as [0] and [1]. The command binds
    /// against the view's BindingContext.
    /// </summary>
    public class EventToCommandBehavior : Behavior<View>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        private View _view;
        private EventInfo _event;
        private Delegate _handler;

        public string EventName { get; set; }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedTo(View view)
        {
            base.OnAttachedTo(view);
            _view = view;
            // Behaviors do not inherit the view's BindingContext, so it is copied here and again
            // on every change.
            BindingContext = view.BindingContext;
            view.BindingContextChanged += OnViewBindingContextChanged;
            // EventName must be set before attaching. An unknown name gives null, and the next
            // line then throws.
            _event = view.GetType().GetRuntimeEvent(EventName);
            // Using the event's handler type lets OnEvent's (object, EventArgs) signature serve
            // any event whose args derive from EventArgs.
            _handler = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent)).CreateDelegate(_event.EventHandlerType, this);
            _event.AddEventHandler(view, _handler);
        }

        protected override void OnDetachingFrom(View view)
        {
            // The delegate stored at attach is removed, since a newly built one would not match.
            _event.RemoveEventHandler(view, _handler);
            view.BindingContextChanged -= OnViewBindingContextChanged;
            BindingContext = null;
            _view = null;
            base.OnDetachingFrom(view);
        }

        private void OnViewBindingContextChanged(object sender, EventArgs e) => BindingContext = _view.BindingContext;

        private void OnEvent(object sender, EventArgs e)
        {
            var parameter = new List<object> { sender, e };
            // The same list goes to CanExecute and Execute.
            if (Command != null && Command.CanExecute(parameter))
                Command.Execute(parameter);
        }
    }
}
