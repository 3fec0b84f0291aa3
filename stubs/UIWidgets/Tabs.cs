// Stand-in for UI Widgets (UIWidgets): a tab strip that holds its tab list.
using UnityEngine;

namespace UIWidgets
{
    public class Tabs : MonoBehaviour
    {
        public Tab[] TabObjects { get; set; }
    }

    public class Tab
    {
    }
}
