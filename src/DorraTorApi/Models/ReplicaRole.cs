/*
 * Role codes a replica reports, held in one byte.
 */
namespace DorraTorApi.Models
{
    public enum ReplicaRole : byte
    {
        RoleRESOLVING = 0,
        RolePRIMARY = 1,
        RoleSECONDARY = 2,
    }
}
