/*
 * Defines two plain enumerations, one of info options and one of stream kinds, with no behaviour
 * attached.
 */
namespace MediaInfoLib
{
    public enum InfoOptions
    {
        ShowInInform,
        Support,
        ShowInSupported,
        TypeOfValue,
    }
    public enum StreamKind
    {
        General,
        Video,
        Audio,
        Text,
        Chapters,
        Image,
    }
}
