/*
 * Keeps a linear list of state snapshots with a cursor on the current one. Record overwrites or
 * appends at the cursor, Undo and Redo only move the cursor, and the oldest entries are trimmed.
 */
namespace EltaBex.Launcher.Services;

public sealed class EditorHistory<T> where T : class
{
    private readonly Func<T, T, bool> same;
    private readonly Func<IReadOnlyList<T>, long>? memory;
    private readonly int capacity;
    private readonly List<T> states = new();
    private int cursor = -1;

    public EditorHistory(Func<T, T, bool> same, Func<IReadOnlyList<T>, long>? memory = null, int capacity = 100)
    {
        this.same = same;
        this.memory = memory;
        this.capacity = capacity;
    }

    public bool CanUndo => cursor > 0;
    public bool CanRedo => cursor >= 0 && cursor < states.Count - 1;

    public void Reset(T state) { states.Clear(); states.Add(state); cursor = 0; }

    public void Record(T state)
    {
        // A state that the same predicate matches with the current one replaces it, so such edits
        // collapse into one undo step.
        if (cursor >= 0 && same(states[cursor], state)) { states[cursor] = state; return; }
        if (CanRedo) states.RemoveRange(cursor + 1, states.Count - cursor - 1);
        states.Add(state); cursor = states.Count - 1;
        // Drops the oldest entries while over capacity or over 256 MiB by the estimate, always
        // keeping one. The cursor shifts down with each removal.
        while (states.Count > 1 && (states.Count > capacity || (memory?.Invoke(states) ?? 0) > 256L * 1024 * 1024))
        { states.RemoveAt(0); cursor--; }
    }

    public T? Undo() => CanUndo ? states[--cursor] : null;
    public T? Redo() => CanRedo ? states[++cursor] : null;
}
