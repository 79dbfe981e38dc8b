/*
 * An empty base type for view models; it declares no members, so subclasses inherit nothing from
 * it.
 */
namespace EvdeVia.ViewModel.Base;

public class BaseViewModel
{
}
