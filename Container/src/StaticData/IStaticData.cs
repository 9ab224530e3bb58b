namespace Container.StaticData
{
    public interface IStaticData
    {
        ITexts Texts { get; }

        /// <summary>
        /// Makes the program's temporary directory when missing and returns its path.
        /// </summary>
        string PrepareTemporaryDirectory();
    }
}
