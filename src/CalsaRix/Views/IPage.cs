/*
 * Contract for views: a single parameterless OnShown callback that returns nothing.
 */
namespace CalsaRix.Views
{
    public interface IPage { void OnShown(); }
}
