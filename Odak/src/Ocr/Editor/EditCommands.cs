using System;
using System.Collections.Generic;

namespace Odak.Ocr.Editor;

/// <summary>An undoable editor step.</summary>
public interface IEditCommand
{
    void Redo();
    void Undo();
}

/// <summary>A step given by its redo and undo actions.</summary>
public sealed class DelegateEditCommand : IEditCommand
{
    private readonly Action _redo;
    private readonly Action _undo;

    public DelegateEditCommand(Action redo, Action undo)
    {
        _redo = redo;
        _undo = undo;
    }

    public void Redo() => _redo();
    public void Undo() => _undo();
}

/// <summary>Several steps done and undone as one; undo runs them in reverse order.</summary>
public sealed class CompositeEditCommand : IEditCommand
{
    private readonly List<IEditCommand> _commands;

    public CompositeEditCommand(List<IEditCommand> commands) => _commands = commands;

    public void Redo()
    {
        foreach (var c in _commands) c.Redo();
    }

    public void Undo()
    {
        for (int i = _commands.Count - 1; i >= 0; i--) _commands[i].Undo();
    }
}

/// <summary>Undo and redo stacks. Execute runs a step and records it; Push records a step that
/// has already happened. Recording a new step clears the redo stack.</summary>
public sealed class EditCommandStack
{
    private readonly Stack<IEditCommand> _undo = new();
    private readonly Stack<IEditCommand> _redo = new();

    public event Action? Changed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke();
    }

    public void Execute(IEditCommand command)
    {
        command.Redo();
        Push(command);
    }

    public void Push(IEditCommand command)
    {
        _undo.Push(command);
        _redo.Clear();
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var command = _undo.Pop();
        command.Undo();
        _redo.Push(command);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var command = _redo.Pop();
        command.Redo();
        _undo.Push(command);
        Changed?.Invoke();
    }
}
