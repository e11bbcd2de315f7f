namespace selvanix
{
    /// <summary>
    /// Qualified-node request used for GetDirectory. Its name follows Slot1 of a NodeContents.
    /// </summary>
    internal sealed class QualifiedNodeElement : ElementContainer
    {
        /// <summary>
        /// Instantiate the request
        /// </summary>
        public QualifiedNodeElement()
        {
            base.Kind = EmberElementKind.QualifiedNode;
            base.SetContents(new NodeContents(EmberElementType.EndOfContent));
            base.SetPath(new RelativeOidValue());
            base.SetParentPath(new RelativeOidValue());
            (base.GetContents() as NodeContents).ValueChanged += new System.EventHandler(this.OnValueChanged);
        }

        /// <summary>
        /// Copies Slot1 of the NodeContents into the name. Slot1 must hold a StringValue, or the
        /// call throws.
        /// </summary>
        private void OnValueChanged(object sender, System.EventArgs e)
        {
            if (sender is NodeContents)
                this.SetName(((sender as NodeContents).Slot1 as StringValue).GetStringValue());
        }
    }
}
