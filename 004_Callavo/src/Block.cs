namespace Callavo
{
    /// <summary>
    /// Base class for the colour types, giving each an optional name and raw extra data.
    /// </summary>
    public abstract class Block 
    {

        /// <summary>
        /// Optional extra data of the Block
        /// </summary>
        public byte[] ExtraData { get; set; }

        /// <summary>
        /// An optional name of the Block
        /// </summary>
        public string Name { get; set; }
    }

}
