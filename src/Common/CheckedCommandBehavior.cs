using System.Windows.Input;

namespace GarreZo.Common
{
    /// <summary>
    /// Runs Command with the radio button's item when the user checks it, after the item has
    /// taken the new IsChecked value through its binding.
    /// </summary>
    public class CheckedCommandBehavior : BehaviorBase<RadioButton>
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(CheckedCommandBehavior));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedTo(RadioButton bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.CheckedChanged += OnCheckedChanged;
        }

        protected override void OnDetachingFrom(RadioButton bindable)
        {
            bindable.CheckedChanged -= OnCheckedChanged;
            base.OnDetachingFrom(bindable);
        }

        void OnCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (e.Value)
                Command?.Execute(AssociatedObject.BindingContext);
        }
    }
}
