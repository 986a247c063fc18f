using System.Data.Entity.Core.Objects.DataClasses;

// The entity classes are mapped to the model by their Edm attributes.
[assembly: EdmSchema]
