/*
 * Resets an attached Entry's text color to black whenever its text changes.
 */
namespace RALNEVEX.Behaviors;

public class ResetEntryColorBehavior : Behavior<Entry>
{
    protected override void OnAttachedTo(Entry bindable)
    {
        bindable.TextChanged += HandleTextChanged;
    }

    protected override void OnDetachingFrom(Entry bindable)
    {
        bindable.TextChanged -= HandleTextChanged;
    }

    /// <summary>
    /// The sender is cast straight to Entry, so this handler only suits Entry events.
    /// </summary>
    private void HandleTextChanged(object? sender, TextChangedEventArgs e)
    {
        ((Entry)sender!).TextColor = Colors.Black;
    }
}
