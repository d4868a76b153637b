/*
 * Contract for a lazily loaded reference tied to a mother object's key.
 */
namespace OBVATO.RCRS.EnterpriseLibrary
{
    public interface ILoadData
    {
        void LoadData();
        object Mother { get; set; }
        string MotherProperty { get; set; }
        string FieldName { get; set; }
    }
}
