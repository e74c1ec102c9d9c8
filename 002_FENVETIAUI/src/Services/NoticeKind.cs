/*
 * Defines four notice severity levels, from informational up to error.
 */
namespace FENVETIA.UI.Services
{
    public enum NoticeKind { Info, Success, Warning, Error }
}
