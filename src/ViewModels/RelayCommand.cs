/*
 * Wraps an action and an optional predicate as an ICommand. A button runs the action and is
 * enabled only while the predicate returns true, or always when there is no predicate.
 */
using System.Windows.Input;

namespace GarriTra.ViewModels;

/// <summary>
/// 通用命令：CanExecuteChanged 挂在 CommandManager.RequerySuggested 上，由命令管理器重新查询按钮状态
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// This makes WPF query CanExecute again on every command bound through RequerySuggested, not
    /// just this one.
    /// </summary>
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
