using Ixveren.Common;

namespace Ixveren.SmartTuner.Coder
{
    /// <summary>
    /// What a coder read or write talks to; the string value names it in the log.
    /// </summary>
    public enum CommTarget
    {
        [StringValue("OPTIC")]
        OPTIC,
        [StringValue("BOARD")]
        BOARD,
        [StringValue("GPIO")]
        BOARD_GPIO,
        [StringValue("REG")]
        REGISTER
    }

    /// <summary>
    /// The state a coder can show to the user.
    /// </summary>
    public enum CoderStatus
    {
        IDLE,
        BUSY,
        SUCCESS,
        FAILURE
    }
}
