/*
 * A category attribute whose constructor argument is a resource key. CategoryAttribute passes that
 * key to GetLocalizedString, which resolves it through LocalResourceManager.
 */
using System.ComponentModel;

namespace SharePoint.Jalvaza.Sandbox.Core
{
    public sealed class LocalizedCategoryAttribute : CategoryAttribute
    {
        public LocalizedCategoryAttribute(string category) : base(category){}

        protected override string GetLocalizedString(string value)
        {
            return LocalResourceManager.Instance.GetString(value);
        }
    }
}
