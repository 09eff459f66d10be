// Stand-in for the maker's Common library (see README, "Stand-ins").
namespace Common
{
    /// <summary>Type of DrugDTO.Authorized; nothing reads its members, so it has none (serialises as null).</summary>
    public class AuthorizedDrug
    {
    }
}
