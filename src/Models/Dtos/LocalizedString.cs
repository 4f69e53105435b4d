using System.ComponentModel.DataAnnotations;

namespace Dalrazo.OpenId.Models.Dtos
{
    /// <summary>
    /// Cultura y valor a la que hace referencia
    /// </summary>
    public class LocalizedString
    {
        /// <summary>
        /// Cultura
        /// </summary>
        /// <example>es-ES</example>
        public required string Culture { get; set; }

        /// <summary>
        /// Valor en la cultura especificada
        /// </summary>
        /// <example>este es el texto</example>
        public required string Value { get; set; }
    }
}
