namespace selvanix
{
    /// <summary>
    /// Invocation carrier for matrix connect and disconnect. Its path and parent path are
    /// relative-OID values, so the path can be set before encoding.
    /// </summary>
    internal sealed class QualifiedMatrixElement : EmberElementContainer
    {
        /// <summary>
        /// Instantiate the request
        /// </summary>
        public QualifiedMatrixElement()
        {
            base.Kind = EmberElementKind.QualifiedMatrix;
            base.SetParameterNode(new EmberParameterNode(EmberElementType.EndOfContent));
            base.SetPath(new RelativeOidValue());
            base.SetParentPath(new RelativeOidValue());
        }
    }
}
