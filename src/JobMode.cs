/*
 * Three job modes, with Auto first and so the default value.
 */
namespace SoDLorradexslist;

public enum JobMode
{
    Auto,
    Classic,
    Convenient
}
