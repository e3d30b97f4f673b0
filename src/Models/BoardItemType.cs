/*
 * Nine board item kinds with fixed numbers; a default value is Photo.
 */
namespace Corkboard.Models;

public enum BoardItemType
{
    Photo = 0,
    Video = 1,
    Gif = 2,
    Note = 3,
    Group = 4,
    Link = 5,
    Text = 6,
    Pdf = 7,
    Page = 8,
}
