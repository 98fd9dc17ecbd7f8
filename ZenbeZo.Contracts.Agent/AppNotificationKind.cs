/*
 * Categories of app notification; DirectMessage is 0, the enum's default.
 */
namespace ZenbeZo.Contracts.Agent;

public enum AppNotificationKind
{
    DirectMessage,
    FriendRequest,
    FriendAccepted,
    Challenge,
    ChallengeAnswered,
    MatchEnded
}
