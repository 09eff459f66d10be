// Stand-in for Castle ActiveRecord's base classes, backed by the local JSON store (see README, "Stand-ins").
using System;
using System.Linq;
using PractiPakPlus.DatabaseModels;

namespace Castle.ActiveRecord
{
    public abstract class ActiveRecordBase
    {
    }

    public abstract class ActiveRecordBase<T> : ActiveRecordBase where T : ActiveRecordBase<T>
    {
        public int Id { get; set; }

        public static T[] FindAll() => LocalStore.Find<T>(x => true);

        public static T Find(int id) => FindAll(x => x.Id == id).FirstOrDefault();

        internal static T[] FindAll(Func<T, bool> match) => LocalStore.Find(match);

        public void SmartSave() => LocalStore.Save((T)this);
    }
}
