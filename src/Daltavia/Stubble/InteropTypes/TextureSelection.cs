/*
 * Holds a texture resource id whose getter never returns null and raises ResourceIdChanged only
 * when the stored value actually changes. getResourceId and setResourceId expose the same property
 * under lower-case names.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
    [ComVisible(false)]
    public class TextureSelection
    {
        #region Constructors and Destructors

        public TextureSelection()
        { }

        public TextureSelection(string resourceId)
        {
            ResourceId = resourceId;
        }

        #endregion

        #region Properties
        private string _resourceId;
        public string ResourceId
        {
            get { return _resourceId ?? string.Empty; }
            set
            {
                // The comparison is against the raw field, so setting "" over null raises the
                // event although the getter returned "" both before and after.
                if (value != _resourceId)
                {
                    _resourceId = value;
                    ResourceIdChanged?.Invoke();
                }
            }
        }

        public event Action ResourceIdChanged;
        #endregion

        #region Methods

        // WinForms property serialization method
        public bool ShouldSerializeResourceId()
        {
            // Empty or whitespace ids are left out of WinForms serialization.
            return !string.IsNullOrWhiteSpace(ResourceId);
        }

        // interop methods
        public string getResourceId()
        {
            return ResourceId;
        }

        public void setResourceId(string name)
        {
            ResourceId = name;
        }

        #endregion
    }
}
