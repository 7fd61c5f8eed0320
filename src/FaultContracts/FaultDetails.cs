/*
 * Detail types for service faults, each holding the identifiers or message that tell a caller what
 * failed; the tests catch them as FaultException<T> and read them through Detail. Three abstract
 * bases share the common fields: a single identifier, a domain and entity type pair, or the two
 * entities of a link. Every property has a private setter and is set only in a constructor, so a
 * detail cannot change once built. The parameterless constructors leave their properties null.
 */
namespace MinoTia.EIS.FaultContracts
{
    /// <summary>
    /// The base of the fault details that name one identifier.
    /// </summary>
    public abstract class IdentifierFault
    {
        /// <summary>
        /// The constructor is protected, so only the derived fault types can be built, and the
        /// meaning of the identifier depends on the subclass.
        /// </summary>
        protected IdentifierFault(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; private set; }
    }

    /// <summary>
    /// The tests get this when a domain identifier already exists in the database, and Identifier
    /// then holds the duplicate.
    /// </summary>
    public class IdentifierMustBeUnique : IdentifierFault
    {
        public IdentifierMustBeUnique(string identifier) : base(identifier) { }
    }

    public class DomainIdentifierDoesNotExist : IdentifierFault
    {
        public DomainIdentifierDoesNotExist(string domainIdentifier) : base(domainIdentifier) { }
    }

    public class EntityTypeIdentifierDoesNotExist : IdentifierFault
    {
        public EntityTypeIdentifierDoesNotExist(string entityTypeIdentifier) : base(entityTypeIdentifier) { }
    }

    public class EntityTypeClassifierIdentifierDoesNotExist : IdentifierFault
    {
        public EntityTypeClassifierIdentifierDoesNotExist(string entityTypeClassifierIdentifier) : base(entityTypeClassifierIdentifier) { }
    }

    /// <summary>
    /// Identifier holds the entity that was not found, as the merge and link tests check.
    /// </summary>
    public class EntityIdentifierDoesNotExist : IdentifierFault
    {
        public EntityIdentifierDoesNotExist(string entityIdentifier) : base(entityIdentifier) { }
    }

    public class TraitIdentifierDoesNotExist : IdentifierFault
    {
        public TraitIdentifierDoesNotExist(string traitIdentifier) : base(traitIdentifier) { }
    }

    /// <summary>
    /// Raised when an entity is active where it must not be, as when activating it again or purging
    /// it.
    /// </summary>
    public class EntityIsActive : IdentifierFault
    {
        public EntityIsActive(string entityIdentifier) : base(entityIdentifier) { }
    }

    /// <summary>
    /// The counterpart of EntityIsActive, raised when an entity that is already inactive is
    /// inactivated again.
    /// </summary>
    public class EntityIsInactive : IdentifierFault
    {
        public EntityIsInactive(string entityIdentifier) : base(entityIdentifier) { }
    }

    /// <summary>
    /// Does not derive from IdentifierFault and holds a parameter name instead; a null argument to
    /// RetrieveDomainDefinition raises it in the tracing test.
    /// </summary>
    public class NullMethodeParameterOrNoValueStored
    {
        public NullMethodeParameterOrNoValueStored(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; private set; }
    }

    public class UnexpectedError
    {
        public UnexpectedError(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>
    /// The parameterless constructor leaves DataType null. The entity tests get this fault when a
    /// trait receives a value of a data type other than the one it was defined with.
    /// </summary>
    public class DataTypeUnknown
    {
        public DataTypeUnknown() { }

        public DataTypeUnknown(string dataType)
        {
            DataType = dataType;
        }

        public string DataType { get; private set; }
    }

    public class InvalidDataTypeForTrait
    {
        public InvalidDataTypeForTrait(string traitIdentifier, string dataType)
        {
            TraitIdentifier = traitIdentifier;
            DataType = dataType;
        }

        public string TraitIdentifier { get; private set; }
        public string DataType { get; private set; }
    }

    /// <summary>
    /// The base of the fault details that name an entity type on a domain.
    /// </summary>
    public abstract class EntityTypeOnDomainFault
    {
        /// <summary>
        /// Both identifiers are stored as given, and subclasses add the entity or trait identifier
        /// they concern.
        /// </summary>
        protected EntityTypeOnDomainFault(string domainIdentifier, string entityTypeIdentifier)
        {
            DomainIdentifier = domainIdentifier;
            EntityTypeIdentifier = entityTypeIdentifier;
        }

        public string DomainIdentifier { get; private set; }
        public string EntityTypeIdentifier { get; private set; }
    }

    public class EntityTypeNotAssignedToDomain : EntityTypeOnDomainFault
    {
        public EntityTypeNotAssignedToDomain(string domainIdentifier, string entityTypeIdentifier)
            : base(domainIdentifier, entityTypeIdentifier) { }
    }

    public class EntityIdentifierNotAssignedToEntityTypeOnDomain : EntityTypeOnDomainFault
    {
        /// <summary>
        /// EntityIdentifier sits beside the inherited pair, so the three values together locate the
        /// entity.
        /// </summary>
        public EntityIdentifierNotAssignedToEntityTypeOnDomain(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier)
            : base(domainIdentifier, entityTypeIdentifier)
        {
            EntityIdentifier = entityIdentifier;
        }

        public string EntityIdentifier { get; private set; }
    }

    /// <summary>
    /// Raised when an entity identifier is already used for the same type on the same domain.
    /// EntityIdentifier holds that identifier, as the creation test checks.
    /// </summary>
    public class EntityIdentifierMustBeUniqueForEntityTypeOnDomain : EntityTypeOnDomainFault
    {
        public EntityIdentifierMustBeUniqueForEntityTypeOnDomain(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier)
            : base(domainIdentifier, entityTypeIdentifier)
        {
            EntityIdentifier = entityIdentifier;
        }

        public string EntityIdentifier { get; private set; }
    }

    public class TraitNotAssignedToEntityTypeOnDomain : EntityTypeOnDomainFault
    {
        public TraitNotAssignedToEntityTypeOnDomain(string domainIdentifier, string entityTypeIdentifier, string traitIdentifier)
            : base(domainIdentifier, entityTypeIdentifier)
        {
            TraitIdentifier = traitIdentifier;
        }

        public string TraitIdentifier { get; private set; }
    }

    /// <summary>
    /// The base of the fault details that name the two entities of a link.
    /// </summary>
    public abstract class LinkFault
    {
        /// <summary>
        /// Leaves both identifiers null; LinkAlreadyExist exposes this through its own
        /// parameterless constructor.
        /// </summary>
        protected LinkFault() { }

        protected LinkFault(string firstEntityIdentifier, string secondEntityIdentifier)
        {
            FirstEntityIdentifier = firstEntityIdentifier;
            SecondEntityIdentifier = secondEntityIdentifier;
        }

        public string FirstEntityIdentifier { get; private set; }
        public string SecondEntityIdentifier { get; private set; }
    }

    /// <summary>
    /// Raised when a merge or link already exists between two entities, in whichever order they are
    /// given, and when a linked entity is to be purged.
    /// </summary>
    public class LinkAlreadyExist : LinkFault
    {
        public LinkAlreadyExist() { }

        public LinkAlreadyExist(string firstEntityIdentifier, string secondEntityIdentifier)
            : base(firstEntityIdentifier, secondEntityIdentifier) { }
    }

    /// <summary>
    /// Raised when undoing a merge or removing a link that was never made.
    /// </summary>
    public class LinkDoesNotExist : LinkFault
    {
        public LinkDoesNotExist(string firstEntityIdentifier, string secondEntityIdentifier)
            : base(firstEntityIdentifier, secondEntityIdentifier) { }
    }

    /// <summary>
    /// Carries no data: the type alone tells that a trait appears twice in one trait list.
    /// </summary>
    public class TraitListDuplicates
    {
    }

    /// <summary>
    /// Carries no data and is raised when an entity is created without a trait that its type
    /// requires.
    /// </summary>
    public class InsufficientTraits
    {
    }
}
