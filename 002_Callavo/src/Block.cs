namespace Callavo
{
    /// <summary>
    /// Defines the base template for blocks.
    /// </summary>
    public abstract class Block
    {
        /// <summary>
        /// Define the extra data associated with the block.
        /// </summary>
        public byte[] ExtraData { get; set; }
        

        /// <summary>
        /// Defines the name.
        /// </summary>
        public string Name { get; set; }


    }
}
