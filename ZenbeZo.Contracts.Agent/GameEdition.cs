/*
 * Game editions; RogueSpear is 0, the enum's default value.
 */
namespace ZenbeZo.Contracts.Agent;

public enum GameEdition
{
    RogueSpear,
    UrbanOperations,
    CovertOps,
    BlackThorn
}
