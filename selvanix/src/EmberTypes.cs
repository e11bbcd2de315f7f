namespace selvanix
{
    /// <summary>
    /// BER universal tag numbers; the application types carry the 0x8000 flag that BerCodec tests
    /// and strips before the tag number is written.
    /// </summary>
    internal enum EmberElementType
    {
        EndOfContent = 0,
        Boolean = 1,
        Integer = 2,
        BitString = 3,
        OctetString = 4,
        Null = 5,
        ObjectIdentifier = 6,
        ObjectDescriptor = 7,
        External = 8,
        Real = 9,
        Enumerated = 10,
        EmbeddedPdv = 11,
        UTF8String = 12,
        RelativeOid = 13,
        Time = 14,
        Reserved = 15,
        Sequence = 16,
        Set = 17,

        Command = 0x8000 | 2,
        ElementCollection = 0x8000 | 4,
        QualifiedParameter = 0x8000 | 9,
        QualifiedNode = 0x8000 | 10,
        RootElementCollection = 0x8000 | 11,
        Connection = 0x8000 | 16,
        QualifiedMatrix = 0x8000 | 17,
        QualifiedFunction = 0x8000 | 20,
        Invocation = 0x8000 | 22
    }

    /// <summary>
    /// Glow application tag numbers, plus the kinds that only this library uses.
    /// </summary>
    internal enum EmberElementKind
    {
        Root = 0,
        Command = 2,
        Node = 3,
        QualifiedParameter = 9,
        QualifiedNode = 10,
        RootElementCollection = 11,
        StreamDescription = 12,
        Matrix = 13,
        Target = 14,
        Source = 15,
        Connection = 16,
        QualifiedMatrix = 17,
        Label = 18,
        QualifiedFunction = 20,
        Reference = 0x100
    }

    /// <summary>
    /// BER tag class bits of an identifier octet: universal 0, application 0x40, context-specific
    /// 0x80.
    /// </summary>
    internal enum BerTagClass
    {
        Universal = 0,
        Application = 0x40,
        ContextSpecific = 0x80
    }

    /// <summary>
    /// Operation of a matrix connection.
    /// </summary>
    internal enum CommandKind
    {
        Connect = 1,
        Disconnect = 2
    }

    /// <summary>
    /// Disposition of a matrix connection.
    /// </summary>
    internal enum FlagKind
    {
        None = 0
    }

    internal sealed partial class FrameState
    {
        public enum ReaderState
        {
            Tag,
            Length,
            Value,
            EndOfContents
        }
    }

    internal sealed partial class InvocationElement
    {
        public enum CommandType
        {
            GetDirectory = 32,
            Invoke = 33
        }
    }

    internal sealed class Qualifier
    {
    }

    internal sealed class EmberNodeHandle
    {
    }
}
