/*
 * Presence availability states; because no values are explicit, Online is 0 and is the default.
 */
namespace Quorum.Contracts;

public enum PresenceAvailability { Online, Away, Busy }
