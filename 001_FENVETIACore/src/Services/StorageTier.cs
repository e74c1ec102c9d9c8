/*
 * Declares three storage tiers, from Active through Archive2Plus.
 */
using System.Text.Json;

namespace FENVETIA.Core.Services
{
    public enum StorageTier
    {
        Active,
        Archive1,
        Archive2Plus,
    }
}
