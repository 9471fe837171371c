/*
 * Value record holding one peer's Fox state as encoded for the network.
 */
namespace AskaWolfPrototype;

internal readonly record struct FoxNetState(
    int Owner,
    uint ObjectId,
    uint Sequence,
    bool Fox,
    bool Visible,
    byte Coat,
    byte Eye,
    byte Clip,
    uint Animation,
    float Time,
    float Yaw,
    float Hit);
