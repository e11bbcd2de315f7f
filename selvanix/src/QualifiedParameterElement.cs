/*
 * Builds a qualified-parameter element whose contents are a ParameterContents with relative-OID
 * path and parent path, and keeps the element's name in step with that contents' Slot1.
 */
using System;

namespace selvanix
{
    /// <summary>
    /// Qualified-parameter element whose name follows Slot1 of its ParameterContents.
    /// </summary>
    internal sealed class QualifiedParameterElement : ElementContainer
    {
        /// <summary>
        /// Instantiate the response
        /// </summary>
        public QualifiedParameterElement()
        {
            base.Kind = EmberElementKind.QualifiedParameter;
            this.SetContents(new ParameterContents(EmberElementType.EndOfContent));
            this.SetPath(new RelativeOidValue());
            this.SetParentPath(new RelativeOidValue());
            // The handler is attached to the object GetContents returns right after SetContents.
            this.GetContents().ValueChanged += this.OnValueChanged;
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            if (!(sender is ParameterContents)) 
                return;
            // Runs on each Slot1 decode, since only Slot1 raises ValueChanged; the name becomes
            // Slot1's string.
            this.SetName(((sender as ParameterContents).Slot1 as StringValue).GetStringValue());
        }
    }
}
