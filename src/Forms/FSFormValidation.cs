/*
 * Attaches one externally computed error message to a single field of the cascading EditContext
 * through its own ValidationMessageStore. The field comes from Expression, or else from Owner (or
 * this component) plus FieldName. Event handlers are re-registered whenever the context or field
 * changes. The error is shown only after a validation request or a change to that field. A change
 * in Value is reported to the context as a field change, which in turn makes the error visible.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace MIVEMEX.Core.Forms;

/// <summary>
/// Synchronous custom validator bound to the cascading EditContext. It reports its error for the field
/// once validation was requested or the field changed, and clears its message while inactive.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class FSFormValidation : ComponentBase, IDisposable
{
    private EditContext? _context;
    private ValidationMessageStore? _messages;
    private FieldIdentifier _field;
    private bool _validated, _initialized;
    private object? _previousValue;
    [CascadingParameter] private EditContext? Context { get; set; }
    [Parameter] public string FieldName { get; set; } = nameof(Value);
    [Parameter] public LambdaExpression? Expression { get; set; }
    [Parameter] public object? Owner { get; set; }
    [Parameter] public object? Value { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public bool Active { get; set; } = true;

    protected override void OnParametersSet()
    {
        // The body is wrapped in a Convert to object so value-typed members fit the Func<object?>
        // shape that FieldIdentifier.Create expects.
        FieldIdentifier field = Expression == null ? new(Owner ?? this, FieldName) : FieldIdentifier.Create(System.Linq.Expressions.Expression.Lambda<Func<object?>>(System.Linq.Expressions.Expression.Convert(Expression.Body, typeof(object)), Expression.Parameters));
        if (!ReferenceEquals(Context, _context) || !field.Equals(_field))
        {
            // Resetting _initialized stops the first Value after a rebind from counting as a
            // change.
            Dispose(); _context = Context; _field = field; _initialized = false;
            if (_context != null) { _messages = new(_context); _context.OnValidationRequested += Validate; _context.OnFieldChanged += Changed; }
        }
        // Raising the change here runs Changed, which marks this field validated.
        if (_initialized && !Equals(_previousValue, Value)) _context?.NotifyFieldChanged(in _field);
        _previousValue = Value; _initialized = true;
        // Reapplies the message once validated, so later changes to Error or Active show up.
        if (_validated) Refresh();
    }

    private void Validate(object? sender, ValidationRequestedEventArgs args) { _validated = true; Refresh(); }
    private void Changed(object? sender, FieldChangedEventArgs args) { if (args.FieldIdentifier.Equals(_field)) { _validated = true; Refresh(); } }
    private void Refresh()
    {
        if (_messages == null) return;
        _messages.Clear();
        // The store was cleared just before, so an inactive component or blank Error leaves no
        // message.
        if (Active && !string.IsNullOrWhiteSpace(Error)) _messages.Add(in _field, Error);
        _context!.NotifyValidationStateChanged();
    }

    public void Dispose()
    {
        // The validation state is notified after clearing, so the removed message disappears from
        // the form.
        if (_context != null) { _context.OnValidationRequested -= Validate; _context.OnFieldChanged -= Changed; _messages?.Clear(); _context.NotifyValidationStateChanged(); }
        _context = null; _messages = null; _validated = false;
    }
}
