/*
 * Tests the editor's model types without any UI. EditorHistory covers undo, redo, duplicate
 * skipping and trimming by count or estimated memory. LayoutSelection covers pointer clicks with
 * and without the additive flag. LayoutGroupMovement and LayoutViewport are checked against
 * LayoutStore.Defaults, with numbers derived from those defaults.
 */
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public class EditorModelTests
{
    sealed record State(string Value);

    /// <summary>
    /// The comparer decides when a recorded state equals the current one. No memory estimate is
    /// given, and the capacity defaults to 100.
    /// </summary>
    static EditorHistory<State> History(int capacity = 100) => new((a, b) => a.Value == b.Value, null, capacity);

    [Fact]
    public void History_UndoesAndRedoesAndDropsTheRedoBranchOnANewEdit()
    {
        var history = History();
        history.Reset(new("a"));
        history.Record(new("b"));
        // The second equal "b" is not recorded, which is why two undos from "c" reach "a".
        history.Record(new("b"));
        history.Record(new("c"));

        Assert.Equal("b", history.Undo()!.Value);
        Assert.Equal("a", history.Undo()!.Value);
        // Nothing lies before the first state given to Reset.
        Assert.Null(history.Undo());
        Assert.Equal("b", history.Redo()!.Value);

        // Recording after an undo discards "c", the state that could have been redone.
        history.Record(new("d"));
        Assert.False(history.CanRedo);
        Assert.Equal("b", history.Undo()!.Value);
    }

    [Fact]
    public void History_DropsTheOldestStatesPastItsCapacityOrMemory()
    {
        var history = History(capacity: 2);
        history.Reset(new("a"));
        history.Record(new("b"));
        history.Record(new("c"));
        // With capacity 2 only "b" and "c" remain, so "a" has been dropped.
        Assert.Equal("b", history.Undo()!.Value);
        Assert.False(history.CanUndo);

        // The estimator gets the stored states and charges 200 MiB each. Holding "a" and "b"
        // counts as 400 MiB, and the history drops "a".
        var heavy = new EditorHistory<State>((a, b) => a == b, states => states.Count * 200L * 1024 * 1024);
        heavy.Reset(new("a"));
        heavy.Record(new("b"));
        Assert.False(heavy.CanUndo);
    }

    [Fact]
    public void Selection_KeepsAPrimaryItemThroughPointerSelection()
    {
        var selection = new LayoutSelection("Play");

        // The return value tells whether the clicked item ends up selected.
        Assert.True(selection.PointerSelect("Check", additive: true));
        Assert.Equal(["Check", "Play"], selection.Keys.Order());
        // A plain click on a selected item keeps the group and makes it primary, for a group drag.
        Assert.True(selection.PointerSelect("Play", additive: false));
        Assert.Equal(2, selection.Keys.Count);
        Assert.Equal("Play", selection.Primary);
        // Ctrl+click on a selected item removes it while others remain.
        Assert.False(selection.PointerSelect("Play", additive: true));
        Assert.Equal("Check", selection.Primary);
        // Ctrl+click on the only selected item keeps it selected, and the call returns true.
        Assert.True(selection.PointerSelect("Check", additive: true));
        Assert.Single(selection.Keys);
        // A plain click elsewhere starts a new selection.
        selection.PointerSelect("Logo", additive: true);
        selection.PointerSelect("Close", additive: false);
        Assert.Equal(["Close"], selection.Keys);
    }

    [Fact]
    public void GroupMovement_MovesFromTheOriginsWithinTheTightestArea()
    {
        var layout = LayoutStore.Defaults();
        layout["Logo"].X = -100;
        // Capture stores the starting positions that every later Translate measures from.
        var origins = LayoutGroupMovement.Capture(layout, ["Close", "Logo"]);

        // Close (780 + 24 wide) may move at most 96 right; the logo could go further.
        LayoutGroupMovement.Translate(layout, origins, 500, -10);
        // The whole group moves only 96 to the right, the most Close allows. The upward 10 is
        // applied in full, taking Close from Y 66 to 56.
        Assert.Equal((876, 56), (layout["Close"].X, layout["Close"].Y));
        // The logo moves by the same clamped 96, from -100 to -4.
        Assert.Equal(-4, layout["Logo"].X);

        // Deltas count from the captured origins, not from the last move.
        LayoutGroupMovement.Translate(layout, origins, -20, 0);
        Assert.Equal(760, layout["Close"].X);
        Assert.Equal(-120, layout["Logo"].X);
    }

    [Fact]
    public void Viewport_GrowsForVisibleOverflowAndSnapsWhileEditing()
    {
        var layout = LayoutStore.Defaults();
        layout["Logo"].X = -10;
        layout["Logo"].Visible = true;
        var hidden = LayoutStore.NewText();
        hidden.Y = 600;
        hidden.Visible = false;
        // This key matches the free-text pattern. The item is hidden and sits low, so it must not
        // widen the bounds.
        layout["Text_0123456789abcdef0123456789abcdef"] = hidden;

        // The visible logo at -10 pulls the left edge out while the right edge stays at 900,
        // giving a width of 910.
        Assert.Equal(new LayoutBounds(-10, 0, 910, 535), LayoutViewport.Measure(layout, editing: false));
        // While editing, the area grows further and lands on these snapped values.
        Assert.Equal(new LayoutBounds(-96, -64, 1088, 800), LayoutViewport.Measure(layout, editing: true));
    }
}
