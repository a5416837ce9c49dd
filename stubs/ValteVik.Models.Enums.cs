// Stand-in for ValteVik.Models.Enums, which no registry serves: the storage units that gene data
// is kept in.
namespace ValteVik.Models.Enums
{
    public enum StorageUnitSIS : ushort
    {
        Genes
    }
}
