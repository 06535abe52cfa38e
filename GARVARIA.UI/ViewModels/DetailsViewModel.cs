/*
 * Declares a type with no members, so its instances carry no data or behaviour.
 */
namespace GARVARIA.UI.ViewModels;

public class DetailsViewModel
{
}
