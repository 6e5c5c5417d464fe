namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Margin calculation types of two symbols hedged positions.
    /// </summary>
    public enum EnMarginRequirementType
    {
        /// <summary>
        /// Compute margin required for one of two hedged symbols.
        /// </summary>
        ComputeOneOfTwoHedgedPositions = 0,

        /// <summary>
        /// Compute margin required without hedged positions.
        /// </summary>
        DontComputeHedgedPositions = 1,

        /// <summary>
        /// Compute margin required for each of two hedged symbols.
        /// </summary>
        ComputeTheTwoHedgedPositions = 2
    }
}
