namespace GunPowdered.Features.Musket.Domain
{
    // Pose data for the musket's two-handed hold: the pose numbers, the rod heights, the
    // left hand's grip offsets and the per-pose value rows.
    internal static class MusketPoses
    {
        internal const int First = 37;
        /// <summary>
        /// Every pose row below holds exactly Count values, and entries 0, 1, 9 and 10 are the same
        /// in all five rows.
        /// </summary>
        internal const int Count = 58;

        // Rod heights for a low and a high hold.
        internal const float RodLow = 0.05f;
        /// <summary>
        /// RodHigh minus RodLow gives the 0.35 span between the low and the high hold.
        /// </summary>
        internal const float RodHigh = 0.40f;

        // The off-hand's height on the pipe.
        internal const float RodPipeY = -0.06f;

        // The rod's top end and the pipe's tip along the barrel.
        internal const float RodTopZ = 0.61f;     // 0.02 + 0.59 * 1.0: the top shelf
        /// <summary>
        /// MuzzleZ sits 0.19 past RodTopZ along the barrel (0.8 - 0.61).
        /// </summary>
        internal const float MuzzleZ = 0.8f;

        // Mainhand grip: the left hand's position and its turn.
        internal static readonly float[] GripHold = { -0.05062f, -0.04602f, 0.08002f, 14.08f, 36.69f, 105.16f };
        // The same in the reload frame.
        internal static readonly float[] GripReload = { 0.00558f, 0.20128f, -0.58054f, 20.45f, 355.23f, 92.32f };

        // Sideways sight mounting: the left hand's spot for holding the block itself.
        internal static readonly float[] SidePalm = { 0.10f, -0.52f, 0.04f };

        // Side sight: the grip in the side pose's own frame.
        internal static readonly float[] GripSide =
        {
            -0.07756f, 0.05740f, -0.17583f, 20.13f, 1.11f, 94.36f
        };
        // <X Y Z FingersX FingersY FingersZ>

        // One row of 58 values per pose.
        internal static readonly float[] Hold =
        {
            0.1044f, -1.587f, 0.5001f, -0.0979f, 0.9031f, 0.5153f, 1.4172f, 0.4378f,
            1.2174f, 0.5716f, 1.0256f, -0.1002f, -0.9175f, 0.246f, -0.046f, 0.7149f,
            0.474f, 1.9127f, 0.6f, -1f, 0.6f, 0.6f, -0.2f, -0.6f,
            -0.2f, -0.2f, -0.2f, -0.6f, -0.2f, -0.2f, -0.2f, -0.6f,
            -0.2f, -0.2f, -0.2f, -0.6f, -0.2f, -0.2f, 0f, 0f,
            0.3f, 0.3f, 0.1f, 0f, -0.8f, -0.8f, -0.4f, 0f,
            -0.4f, -0.4f, -0.4f, 0f, -0.4f, -0.4f, -0.4f, 0f,
            -0.4f, -0.4f
        };

        /// <summary>
        /// Recoil differs from Hold only within its first 18 entries; from entry 18 on, the two
        /// rows are identical.
        /// </summary>
        internal static readonly float[] Recoil =
        {
            0.1044f, -1.587f, 0.5656f, -0.0398f, 0.9572f, 0.3153f, 1.5078f, 0.6485f,
            1.0759f, 0.5716f, 1.0256f, -0.1048f, -0.9493f, 0.2348f, -0.2375f, 0.7902f,
            0.7099f, 1.9118f, 0.6f, -1f, 0.6f, 0.6f, -0.2f, -0.6f,
            -0.2f, -0.2f, -0.2f, -0.6f, -0.2f, -0.2f, -0.2f, -0.6f,
            -0.2f, -0.2f, -0.2f, -0.6f, -0.2f, -0.2f, 0f, 0f,
            0.3f, 0.3f, 0.1f, 0f, -0.8f, -0.8f, -0.4f, 0f,
            -0.4f, -0.4f, -0.4f, 0f, -0.4f, -0.4f, -0.4f, 0f,
            -0.4f, -0.4f
        };

        // The side pose.
        internal static readonly float[] Side =
        {
            0.1044f, -1.587f, -0.0228f, -0.0401f, -0.0155f, 0.4255f, 1.3548f, -0.5014f,
            0.0336f, 0.5716f, 1.0256f, -0.297f, -0.3409f, -0.4675f, 0.1336f, 0.6961f,
            0.134f, 0.5919f, 1.579f, -1.6588f, 0.1112f, 0.1172f, 0.1745f, -0.4495f,
            0.1031f, -0.3138f, 0.1797f, -0.5199f, -0.0573f, -0.3058f, 0.1829f, -0.71f,
            -0.0297f, -0.2992f, 0.2324f, -0.2963f, 0.1135f, -0.1405f, 0.2f, 0.6f,
            -0.5f, -0.5f, -0.85f, 0f, -0.85f, -0.85f, -0.85f, 0f,
            -0.85f, -0.85f, -0.85f, 0f, -0.85f, -0.85f, -0.85f, 0f,
            -0.85f, -0.85f
        };

        // The low and high ends of the loading animation.
        internal static readonly float[] ReloadLow =
        {
            0.1044f, -1.587f, 0.4798f, 0.2227f, 0.7207f, -0.8422f, 1.4033f, 0.86f,
            0.4122f, 0.5716f, 1.0256f, -0.5732f, -0.8832f, -0.2392f, 0.2523f, 0.559f,
            0.1295f, -0.0609f, -0.8f, -0.8f, -1f, -1f, -1f, -0.6f,
            -1f, -1f, -1f, -0.6f, -1f, -1f, -1f, -0.6f,
            -1f, -1f, -1f, -0.6f, -1f, -1f, -0.4f, -0.8f,
            -0.7f, -0.7f, -0.4f, 0f, -0.4f, -0.4f, -0.4f, 0f,
            -0.4f, -0.4f, -0.4f, 0f, -0.4f, -0.4f, -0.4f, 0f,
            -0.4f, -0.4f
        };

        /// <summary>
        /// ReloadHigh differs from ReloadLow only in entries 2 to 8; every other entry matches, so
        /// only that span varies between the two ends.
        /// </summary>
        internal static readonly float[] ReloadHigh =
        {
            0.1044f, -1.587f, 1.0782f, 0.8959f, 0.7957f, 0.1046f, 1.8542f, 0.3432f,
            0.9691f, 0.5716f, 1.0256f, -0.5732f, -0.8832f, -0.2392f, 0.2523f, 0.559f,
            0.1295f, -0.0609f, -0.8f, -0.8f, -1f, -1f, -1f, -0.6f,
            -1f, -1f, -1f, -0.6f, -1f, -1f, -1f, -0.6f,
            -1f, -1f, -1f, -0.6f, -1f, -1f, -0.4f, -0.8f,
            -0.7f, -0.7f, -0.4f, 0f, -0.4f, -0.4f, -0.4f, 0f,
            -0.4f, -0.4f, -0.4f, 0f, -0.4f, -0.4f, -0.4f, 0f,
            -0.4f, -0.4f
        };
    }
}
