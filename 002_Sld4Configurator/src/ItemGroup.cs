/*
 * Keeps a tree of items in which a group is dirty when any child is dirty. Dirty changes from
 * children added through Add are forwarded upward, so each enclosing group raises Dirty too. Save
 * recurses through nested groups. Flattening walks the tree depth first and returns only non-group
 * items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Sld4Configurator
{
    class ItemGroup : ItemBase
    {
        public ItemGroup(String name)
            : base(name)
        {
            this.Children = new Collection<ItemBase>();
        }

        public Collection<ItemBase> Children
        {
            get;
            private set;
        }

        public override bool Dirty
        {
            get
            {
                if (!this.Children.Any())
                {
                    return false;
                }
                else
                {
                    return this.Children.Any(c => c.Dirty);
                }
            }
        }

        public override void Save()
        {
            foreach(var child in this.Children)
            {
                child.Save();
            }

            NotifyPropertyChanged("Dirty");
        }

        public void Add(ItemBase child)
        {
            // The handler is attached only here, so children put straight into Children do not
            // forward Dirty changes.
            child.PropertyChanged += this.ChildPropertyChanged;
            this.Children.Add(child);
        }

        private void ChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is matched as a literal string and must stay in step with the
            // Dirty property.
            if(e.PropertyName == "Dirty")
            {
                this.NotifyPropertyChanged("Dirty");
            }
        }

        public IEnumerable<ItemBase> FlattenChildren()
        {
            return FlattenItemGroup(this);
        }

        private static IEnumerable<ItemBase> FlattenItemGroup(ItemGroup group)
        {
            List<ItemBase> flattened = new List<ItemBase>();
            if ((group.Children != null) && (group.Children.Count > 0))
            {
                foreach(var child in group.Children)
                {
                    // Nested groups are expanded in place, e.g. leaf A plus a group holding B and
                    // C flattens to A, B, C; an empty group adds nothing.
                    var childGroup = child as ItemGroup;
                    if(childGroup != null)
                    {
                        flattened.AddRange(FlattenItemGroup(childGroup));
                    }
                    else
                    {
                        flattened.Add(child);
                    }
                }
            }
            return flattened;
        }
    }
}
