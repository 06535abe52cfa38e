/*
 * Declares TicksViewModel, a class with no members of its own.
 */
namespace GARVARIA.UI.ViewModels;

public class TicksViewModel
{
}
