/*
 * Declares a single parameterless Refresh operation for implementing types to provide.
 */
namespace LorreVex.UI.ViewModels;

public interface IRefreshable
{
    void Refresh();
}
