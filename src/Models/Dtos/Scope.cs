using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json;

namespace Dalrazo.OpenId.Models.Dtos
{
    /// <summary>
    /// An API shape for a permission scope. Description and DisplayName are the default texts, and
    /// the localized arrays hold per-culture variants.
    /// </summary>
    public class Scope
    {
        /// <summary>
        /// Identificador
        /// </summary>
        /// <example>Default</example>
        [SwaggerSchema(ReadOnly = true)]
        public string? Id { get; set; }

        /// <summary>
        /// Nombre
        /// </summary>
        /// <example>Default</example>
        public required string Name { get; set; }

        /// <summary>
        /// Resources
        /// </summary>
        public string[]? Resources { get; set; }

        /// <summary>
        /// Descripción
        /// </summary>
        /// <example>Default</example>
        public string? Description { get; set; }

        /// <summary>
        /// Descripciones localizadas
        /// </summary>
        public LocalizedString[]? Descriptions { get; set; }

        /// <summary>
        /// DisplayName
        /// </summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// DisplayNames localizados
        /// </summary>
        public LocalizedString[]? DisplayNames { get; set; }
    }
}
