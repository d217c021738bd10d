namespace Daldelia.Types
{
    /// <summary>
    /// The advert shown in place of a result's releases.
    /// </summary>
    internal class AdDetails
    {
        public AdDetails(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public override string ToString()
        {
            return Id;
        }
    }
}
