/*
 * Enumerates the three section values Escritorios, Automatizaciones and Distribuir.
 */
namespace VirtualDeskManager.App.ViewModels;

public enum SeccionVdesk
{
    Escritorios,
    Automatizaciones,
    Distribuir,
}
