/*
 * Provides a collection whose members are not stored but computed on every read, by filtering the
 * plugin's global ClusterObjects map for objects of type T that have this collection as their
 * Parent. Set it up with Initialize(parent, uid); the enumerable-based Initialize and the
 * MembersObjects setter both throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models
{
    public class BaseCollectionDynamic<T>: BaseCollection<T> where T : Base
    {
        public override List<Base> MembersObjects
        {
            get
            {
                return this.GetAllMembers();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public BaseCollectionDynamic(string uid = null, string name = null, string description = null) : base(uid, name, description)
        {
        }

        public override void Initialize(IEnumerable<Base> collection, string uid)
        {
            throw new NotSupportedException();
        }
        public virtual void Initialize(Base parent, string uid)
        {
            this.Parent = parent;
            this.Uid = uid;
        }

        protected List<Base> GetAllMembers()
        {
            // Only the simple runtime type name is compared, so subclasses of T never match. An
            // entry with a null Parent is excluded rather than dereferenced.
            return SwordfishPlugin.Instance.ClusterObjects.Values
                .Where(entry => entry.GetType().Name.Equals(typeof(T).Name) && entry.Parent != null ? entry.Parent.Equals(this) : false)
                .ToList();
        }
    }
}
