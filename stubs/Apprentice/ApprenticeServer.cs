// Stand-in for the CAD system's Apprentice server, which cannot run here (there is no COM and
// no CAD system): in-memory documents, property sets and references that the tests hand to
// VaultApprentice's own code. Like the real server, Open and the indexers throw for a name they
// do not hold.
using System;
using System.Collections;
using System.Collections.Generic;
using Inventor;

namespace ApprenticeStub
{
    public sealed class StubServer : ApprenticeServerComponent
    {
        public readonly Dictionary<string, StubDocument> Files =
            new Dictionary<string, StubDocument>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Opened = new List<string>();

        public ApprenticeServerDocument Open(string FullDocumentName)
        {
            Opened.Add(FullDocumentName);
            return Files[FullDocumentName];
        }

        public void Close()
        {
        }
    }

    public sealed class StubDocument : ApprenticeServerDocument
    {
        public readonly StubPropertySets Sets = new StubPropertySets();
        public readonly StubReferences References = new StubReferences();

        public ObjectTypeEnum Type => default(ObjectTypeEnum);
        public PropertySets PropertySets => Sets;
        public ReferencedFileDescriptors ReferencedFileDescriptors => References;
    }

    public sealed class StubPropertySets : Dictionary<string, StubPropertySet>, PropertySets
    {
        PropertySet PropertySets.this[object Index] => this[(string)Index];
    }

    public sealed class StubPropertySet : Dictionary<string, object>, PropertySet
    {
        Property PropertySet.this[object Index] => new StubProperty { Value = this[(string)Index] };
    }

    public sealed class StubProperty : Property
    {
        public object Value { get; set; }
    }

    public sealed class StubReferences : List<StubDescriptor>, ReferencedFileDescriptors
    {
        IEnumerator ReferencedFileDescriptors.GetEnumerator() => GetEnumerator();
    }

    public sealed class StubDescriptor
    {
        public string FullFileName { get; set; }
    }
}
