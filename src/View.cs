/*
 * Nine screens, with Menu first and so the default value.
 */
namespace SoDLorradexslist;

internal enum View
{
    Menu,
    Apartments,
    Mine,
    Jobs,
    Help,
    Lost,
    Clubs,
    News,
    Editions
}
