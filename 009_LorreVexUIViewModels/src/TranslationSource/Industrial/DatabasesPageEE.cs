namespace TranslationSource.Industrial
{
    /// <summary>
    /// The part of the text table that fills its cache. The table's texts were not shipped, so every
    /// slot is filled with an empty text and no accessor ever decodes.
    /// </summary>
    internal partial class mk
    {
        static mk()
        {
            aoh = [];
            aoi = new string[356];
            Array.Fill(aoi, "");
        }
    }
}
