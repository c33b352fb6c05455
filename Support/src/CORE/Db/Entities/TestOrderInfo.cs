/*
 * Empty entity class that declares no members.
 */
namespace CORE.Db.Entities
{
    public class TestOrderInfo
    {
    }
}
