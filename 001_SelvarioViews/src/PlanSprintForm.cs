using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>Plan a sprint: its name, goal and dates. The dates start out right after the last
/// sprint with an end, or on the next Monday, two weeks long.</summary>
public sealed class PlanSprintForm : Dialog
{
    readonly ProjectModel model;
    readonly TextBox name;
    readonly TextBox goal = Form.Area("What should this sprint deliver?", 2, 4);
    readonly CalendarDatePicker start = Picker(), end = Picker();
    string? error;

    public static void Show(ProjectModel model) => new PlanSprintForm(model).Open(520);

    PlanSprintForm(ProjectModel model)
    {
        this.model = model;
        // A blank name becomes the one the next sprint gets, so that name is the placeholder.
        name = Form.Input(SprintPlan.Next(model.SprintRecords, "", "", "", "").Name);
        var (from, to) = SprintPlan.Dates(model.SprintRecords, DateTime.Today);
        start.Date = Days.Date(from) is { } s ? new DateTimeOffset(s) : null;
        end.Date = Days.Date(to) is { } e ? new DateTimeOffset(e) : null;
        Form.OnEnter(name, () => Plan());
        FocusFirst(name);
    }

    protected override string Title => "Plan a sprint";
    protected override string Subtitle => "Stories join it when their sprint is set to its number.";

    static CalendarDatePicker Picker() => new() { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch };
    static string Iso(CalendarDatePicker p) => p.Date is { } d ? Days.Iso(d.Date) : "";

    protected override UIElement Build() => Ui.VStack(20,
        Form.Labeled("Name", null, Keep(name)),
        Form.Labeled("Goal", "· optional", Keep(goal)),
        Form.Columns(12, Form.Labeled("Starts", null, Keep(start)), Form.Labeled("Ends", null, Keep(end))),
        Form.Error(error, 13));

    protected override IEnumerable<UIElement> Actions()
    {
        yield return Buttons.Quiet("Cancel", Close);
        yield return Buttons.Lime("Plan sprint", () => Plan(), busy: Busy);
    }

    async Task Plan()
    {
        if (Busy) return;
        Busy = true; error = null; Changed();
        try
        {
            await model.PlanSprint(name.Text, goal.Text.Trim(), Iso(start), Iso(end));
            Busy = false; Close();
            return;
        }
        catch (Exception e) { error = "Couldn't plan the sprint: " + e.Message; }
        Busy = false; Changed();
    }
}
