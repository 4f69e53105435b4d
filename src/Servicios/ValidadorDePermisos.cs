using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalrazo.OpenId.Servicios
{
    /// <summary>
    /// Validador de permisos que gestiona permisos predeterminados y permite añadir o eliminar permisos y scopes.
    /// </summary>
    public class ValidadorDePermisos
        : IValidadorPermisos
    {

        /// <summary>
        /// Single working list of permissions that ValidPermissions, ValidScopes and
        /// ExistsPermisoAsync read; subclasses change it only through the protected
        /// Add/Remove/Clear helpers.
        /// </summary>
        private readonly List<string> _permisos;

        /// <summary>
        /// Inicializa una nueva instancia del <see cref="ValidadorDePermisos"/> con permisos base definidos.
        /// </summary>
        public ValidadorDePermisos()
        {
            _permisos = [];

            // Permisos de endpoints
            _permisosEndpointsPorDefecto =
            [
                    "ept:authorization",
                    "ept:device_authorization",
                    "ept:end_session",
                    "ept:introspection",
                    "ept:revocation",
                    "ept:token"
                ];

            // Permisos de grant types
            _permisosGrantTypesPorDefecto =
            [
                    "gt:authorization_code",
                    "gt:client_credentials",
                    "gt:urn:ietf:params:oauth:grant-type:device_code",
                    "gt:implicit",
                    "gt:password",
                    "gt:refresh_token"
                ];

            // Permisos de response types
            _permisosResponseTypesPorDefecto =
            [
                    "rst:none",
                    "rst:token",
                    "rst:id_token",
                    "rst:id_token token",
                    "rst:code",
                    "rst:code token",
                    "rst:code id_token",
                    "rst:code id_token token"
                ];

            // Permisos de scopes
            _permisosScopesPorDefecto =
            [
                    "scp:email",
                    "scp:profile",
                    "scp:roles",
                    "scp:phone",
                    "scp:address"
                ];

            // The default lists are built before this line because the working list is a copy of
            // all four joined in order; later edits to _permisos leave the default lists
            // unchanged.
            _permisos = new List<string>( _permisosEndpointsPorDefecto
                .Concat(_permisosGrantTypesPorDefecto)
                .Concat(_permisosResponseTypesPorDefecto)
                .Concat(_permisosScopesPorDefecto)
                .ToList());
        }

        /// <summary>
        /// Verifica de forma asíncrona si un permiso específico existe.
        /// </summary>
        /// <param name="permiso">El permiso a verificar.</param>
        /// <returns>True si el permiso existe; en caso contrario, false.</returns>
        /// <exception cref="ArgumentException">Se lanza si el permiso es nulo o vacío.</exception>
        public Task<bool> ExistsPermisoAsync(string permiso)
        {
            // Whitespace-only input is rejected as well as null and empty, so a blank string never
            // reaches the lookup.
            if (string.IsNullOrWhiteSpace(permiso))
                throw new ArgumentException("El permiso no puede ser nulo o vacío.", nameof(permiso));

            // Lookup is an exact, case-sensitive match on the full prefixed string, so "scp:email"
            // is found but "email" or "SCP:email" is not.
            return Task.FromResult(_permisos.Contains(permiso));
        }

        /// <summary>
        /// Elimina todos los permisos actuales.
        /// </summary>
        protected void ClearPermisos()
        {
            // After this call every query returns nothing until AddPermiso or AddPermisoDeScope
            // adds entries back; the default lists keep their values.
            _permisos.Clear();
        }

        /// <summary>
        /// Añade un nuevo permiso si no existe ya en la lista.
        /// </summary>
        /// <param name="permiso">El permiso a añadir.</param>
        /// <exception cref="ArgumentException">Se lanza si el permiso es nulo o vacío.</exception>
        protected void AddPermiso(string permiso)
        {
            if (string.IsNullOrWhiteSpace(permiso))
                throw new ArgumentException("El permiso no puede ser nulo o vacío.", nameof(permiso));

            // Adding an existing value does nothing, so the list holds no duplicates and Remove
            // needs only one call to take a value out.
            if (!_permisos.Contains(permiso))
                _permisos.Add(permiso);
        }

        /// <summary>
        /// Añade un scope específico con el prefijo "scp:".
        /// </summary>
        /// <param name="scope">El nombre del scope a añadir.</param>
        /// <exception cref="ArgumentException">Se lanza si el scope es nulo o vacío.</exception>
        protected void AddPermisoDeScope(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope))
                throw new ArgumentException("El scope no puede ser nulo o vacío.", nameof(scope));

            // The "scp:" prefix is added here, so callers pass the bare name; passing "scp:email"
            // would store "scp:scp:email".
            AddPermiso("scp:" + scope);
        }

        /// <summary>
        /// Elimina un permiso específico si existe.
        /// </summary>
        /// <param name="permiso">El permiso a eliminar.</param>
        /// <exception cref="ArgumentException">Se lanza si el permiso es nulo o vacío.</exception>
        protected void RemovePermiso(string permiso)
        {
            if (string.IsNullOrWhiteSpace(permiso))
                throw new ArgumentException("El permiso no puede ser nulo o vacío.", nameof(permiso));

            // Removing a value that is not present does nothing and raises no error.
            _permisos.Remove(permiso);
        }

        /// <summary>
        /// Elimina un scope específico con el prefijo "scp:" si existe.
        /// </summary>
        /// <param name="scope">El nombre del scope a eliminar.</param>
        /// <exception cref="ArgumentException">Se lanza si el scope es nulo o vacío.</exception>
        protected void RemovePermisoDeScope(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope))
                throw new ArgumentException("El scope no puede ser nulo o vacío.", nameof(scope));

            // Builds the same prefixed form that AddPermisoDeScope stores, so a bare name removes
            // what it added.
            RemovePermiso("scp:" + scope);
        }

        #region Permisos predeterminados

        /// <summary>
        /// Left unchanged after construction, these let a subclass rebuild from the defaults after
        /// ClearPermisos.
        /// </summary>
        protected readonly List<string> _permisosEndpointsPorDefecto;
        protected readonly List<string> _permisosGrantTypesPorDefecto;
        protected readonly List<string> _permisosResponseTypesPorDefecto;
        protected readonly List<string> _permisosScopesPorDefecto;

        #endregion

        #region IValidadorPermisos

        /// <summary>
        /// Devuelve una consulta con todos los permisos válidos.
        /// </summary>
        /// <returns>Una consulta de tipo <see cref="IQueryable{T}"/> que contiene todos los permisos válidos.</returns>
        public IQueryable<string> GetPermisos()
            => new Dalrazo.EF.Collections.AsyncQueryable<string>(ValidPermissions);

        /// <summary>
        /// Obtiene una lista de todos los permisos válidos.
        /// </summary>
        public IEnumerable<string> ValidPermissions => _permisos.AsReadOnly();

        /// <summary>
        /// Obtiene una lista de todos los scopes válidos, extraídos de los permisos.
        /// </summary>
        public IEnumerable<string> ValidScopes => _permisos
            .Where(p => p.StartsWith("scp:"))
            .Select(p => p["scp:".Length..]);

        #endregion
    }
}
