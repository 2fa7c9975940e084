/*
 * Plain holder for a storage id and name with no LINQ mapping attributes; the virtual properties
 * let subclasses override them.
 */
using System.Data.Linq.Mapping;

namespace HomeDMSObjectModel
{
    public class Storage
    {
        private int _storageId;

        private string _storageName;

        public virtual string StorageName
        {
            get { return _storageName; }
            set { _storageName = value; }
        }

        public virtual int StorageId
        {
            get { return _storageId; }
            set { _storageId = value; }
        }
    }
}
