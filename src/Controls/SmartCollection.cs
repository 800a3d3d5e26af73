/*
 * An ObservableCollection that starts either empty or with the items of a given list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BoreOctopus.App.Core.Controls
{
    public class SmartCollection<T> : ObservableCollection<T>
    {
        public SmartCollection()
        {
        }

        public SmartCollection(List<T> list) : base(list)
        {
        }
    }
}
