/*
 * Holds a system type id and display name; CheckSystemType fills a list of these for the selection
 * form.
 */
namespace StoreManager
{
    public class SysType
    {
        private string typeId;
        private string typeName;

        public string TypeName
        {
            get { return typeName; }
            set { typeName = value; }
        }
        public string TypeId
        {
            get { return typeId; }
            set { typeId = value; }
        }
    }
}
