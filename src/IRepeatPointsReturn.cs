namespace RepeatDllCS
{
    public interface IRepeatPointsReturn
    {
        /// <summary>
        /// Returns {x, y, width, height}: a rectangle between two repeat points of the image at url.
        /// </summary>
        int[] ShowRepeatPoints(string url);
    }
}
