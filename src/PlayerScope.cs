using System;

namespace ScopePartitioningLibrary
{
    /// Who a player is visible to. Flags combine, so a caller that wants both enemies and
    /// NPCs asks for PlayerScope.Enemies | PlayerScope.NPCs.
    [Flags]
    public enum PlayerScope
    {
        /// <summary>
        /// Zero, so (x &amp; None) is always None. Test membership with a non-zero flag.
        /// </summary>
        None = 0,
        Enemies = 1,
        Hazards = 2,
        Valuables = 4,
        NPCs = 8,
        Items = 16,
        LevelFlow = 32,
        CameraAndUI = 64,
        VoiceAndEyes = 128,
        Network = 256,
        Mods = 512,
        /// <summary>
        /// 1023, the sum of the ten flags above; a new flag must be added here too.
        /// </summary>
        All = Enemies | Hazards | Valuables | NPCs | Items | LevelFlow | CameraAndUI | VoiceAndEyes | Network | Mods,
    }
}
