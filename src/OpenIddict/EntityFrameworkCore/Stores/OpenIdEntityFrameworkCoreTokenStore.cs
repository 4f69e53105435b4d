using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using Dalrazo.Bd.Servicios;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.Extensions;
using Dalrazo.Utilidades;
using static OpenIddict.Abstractions.OpenIddictExceptions;
using OpenIdResources = Dalrazo.OpenId.OpenIddict.Abstractions.Resources;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;

/// <summary>
/// Proporciona métodos de almacenamiento en la base de datos para administrar las instancias de token.
/// </summary>
/// <remarks>
/// Nota: se asume que las entidades devueltas por esta clase son únicas.
/// Si se usa con una base de datos externa, se debe asegurar que
/// uno o más índices únicos se agreguen a la tabla que respalda
/// el conjunto de tokens.
/// </remarks>
public class OpenIdEntityFrameworkCoreTokenStore<TUser> : IOpenIdTokenStore<Token<TUser>>
    where TUser : User<TUser> {
    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="OpenIdEntityFrameworkCoreTokenStore{TUser}"/>.
    /// </summary>
    public OpenIdEntityFrameworkCoreTokenStore(
        IBrokerBaseDeDatos<TUser> baseDeDatos,
        IUnidadDeTrabajo unidadDeTrabajo)
    {
        // A null broker is rejected here, since every operation in the store goes through it.
        BaseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
        UnidadDeTrabajo = unidadDeTrabajo;
    }

    /// <summary>
    /// Obtiene el broker de base de datos asociado al almacenamiento actual.
    /// </summary>
    protected IBrokerBaseDeDatos<TUser> BaseDeDatos { get; }

    /// <summary>
    /// Obtiene el servicio que gestiona la propiedad 'UnidadDeTrabajo' dentro del contexto de la aplicación.
    /// </summary>
    public IUnidadDeTrabajo UnidadDeTrabajo { get; }

    /// <summary>
    /// Recupera el número total de tokens en el almacén.
    /// </summary>
    public virtual async ValueTask<long> CountAsync(CancellationToken cancellationToken)
    {
        // LongCountAsync keeps totals above int.MaxValue from overflowing.
        return await BaseDeDatos.Tokens.AsNoTracking().LongCountAsync(cancellationToken);
    }

    /// <summary>
    /// Recupera el número total de tokens que coinciden con la consulta proporcionada.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if needed.</param>
    /// <returns>The number of tokens that match the specified query.</returns>
    public virtual async ValueTask<long> CountAsync<TResult>(
        Func<IQueryable<Token<TUser>>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        if (query is null) {
            throw new ArgumentNullException(nameof(query));
        }

        // The caller's query receives the untracked set without navigations included. The count is
        // a long, so totals above int.MaxValue are still reported.
        return await query(BaseDeDatos.Tokens.AsNoTracking()).LongCountAsync(cancellationToken);
    }

    /// <summary>
    /// Crea un token nuevo en el almacén que contiene los detalles proporcionados.
    /// </summary>
    public virtual async ValueTask CreateAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        await BaseDeDatos.InsertTokenAsync(token, cancellationToken);
    }

    /// <summary>
    /// Elimina un token en el almacén.
    /// </summary>
    public virtual async ValueTask DeleteAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        await BaseDeDatos.DeleteTokenAsync(token, cancellationToken);
    }

    /// <summary>
    /// Obtiene una secuencia de tokens en cualquier subject, aplicación o autorización determinado.
    /// </summary>
    /// <remarks>
    /// Si bien la mayoría de los parámetros pueden ser nulos, se debe usar al menos uno de ellos en una consulta.
    /// Si se usa con una base de datos externa, se debe asegurar que
    /// uno o más índices se agreguen a la tabla que respalda
    /// el conjunto de tokens para garantizar
    /// una alta escalabilidad.
    /// </remarks>
    /// <returns>Los tokens que coinciden con los criterios especificados.</returns>
    public virtual async IAsyncEnumerable<Token<TUser>> FindAsync(string? subject, string? client,
        string? status, string? type, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Entities are read without tracking and with their application and authorization loaded.
        // Any later change has to go through UpdateAsync.
        IQueryable<Token<TUser>> query = BaseDeDatos.Tokens
            .AsNoTracking()
            .Include(token => token.Application)
            .Include(token => token.Authorization);

        // Each filter that is null or empty is left out, so passing all four as null enumerates
        // every token.
        if (!string.IsNullOrEmpty(subject)) {
            query = query.Where(token => token.UserId == subject);
        }

        if (!string.IsNullOrEmpty(client)) {
            query = query.Where(token => token.ApplicationId == client);
        }

        if (!string.IsNullOrEmpty(status)) {
            // The string is mapped to the enum before the query is built, so the database
            // comparison is done on the enum column.
            Status s = status.MapeaEnum<Status>();
            query = query.Where(token => token.Status == s);
        }

        if (!string.IsNullOrEmpty(type)) {
            TokenType t = type.MapeaEnum<TokenType>();
            query = query.Where(token => token.Type == t);
        }

        // Rows are streamed as the query is enumerated rather than buffered first.
        await foreach (Token<TUser> token in query.AsAsyncEnumerable()) {
            yield return token;
        }
    }

    /// <summary>
    /// Obtiene una secuencia de token asociada con el identificador de aplicación especificado.
    /// </summary>
    /// <param name="identifier">El identificador de aplicación asociado con los tokens que se van a recuperar.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La secuencia con los tokens correspondientes.</returns>
    public virtual IAsyncEnumerable<Token<TUser>> FindByApplicationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // Validation sits outside the async iterator so that a bad identifier throws when the
        // method is called. Inside an iterator it would be deferred until the first MoveNext.
        if (string.IsNullOrEmpty(identifier)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(identifier));
        }

        // The local iterator takes its own cancellation token, which the EnumeratorCancellation
        // attribute combines with any token passed to WithCancellation.
        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<Token<TUser>> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            IQueryable<Token<TUser>> query = BaseDeDatos.Tokens
                .AsNoTracking()
                .Include(token => token.Application)
                .Include(token => token.Authorization);
            query = query.Where(token => token.ApplicationId!.Equals(identifier));

            await foreach (Token<TUser> token in query.AsAsyncEnumerable()) {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Obtiene una secuencia de token asociada con el identificador de autorización especificado.
    /// </summary>
    /// <param name="identifier">El identificador de autorización asociado con los tokens que se van a recuperar.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La secuencia con los tokens correspondientes.</returns>
    public virtual IAsyncEnumerable<Token<TUser>> FindByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // Checked eagerly for the same reason as FindByApplicationIdAsync: an iterator body would
        // defer the exception until enumeration starts.
        if (string.IsNullOrEmpty(identifier)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(identifier));
        }

        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<Token<TUser>> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            IQueryable<Token<TUser>> query = BaseDeDatos.Tokens
                .AsNoTracking()
                .Include(token => token.Application)
                .Include(token => token.Authorization);
            query = query.Where(token => token.AuthorizationId!.Equals(identifier));

            await foreach (Token<TUser> token in query.AsAsyncEnumerable()) {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Obtiene un token que corresponde al identificador único especificado.
    /// </summary>
    /// <param name="identifier">El identificador de token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El objeto de administrador de tokens correspondiente al identificador.</returns>
    public virtual async ValueTask<Token<TUser>?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // Null and empty identifiers are rejected before any query runs.
        if (string.IsNullOrEmpty(identifier)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(identifier));
        }

        string? key = identifier;

        // Returns null when no token has this id. If more than one row matched, the first one in
        // database order would be returned, which is why the class relies on ids being unique.
        return await BaseDeDatos.Tokens
            .AsNoTracking()
            .Include(token => token.Application)
            .Include(token => token.Authorization)
            .Where(token => token.Id.Equals(key))
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Obtiene un token que corresponde al identificador de referencia especificado.
    /// </summary>
    /// <param name="identifier">El identificador de referencia del token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El objeto de administrador de tokens correspondiente al identificador específico.</returns>
    public virtual async ValueTask<Token<TUser>?> FindByReferenceIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // Null and empty reference ids are rejected before any query runs.
        if (string.IsNullOrEmpty(identifier)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(identifier));
        }

        // Returns null when no token carries this reference id. As with lookups by id, a unique
        // index on the column keeps the result unambiguous.
        return await BaseDeDatos.Tokens
            .AsNoTracking()
            .Include(token => token.Application)
            .Include(token => token.Authorization)
            .Where(token => token.ReferenceId == identifier)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Obtiene una secuencia de token asociada con el subject especificado.
    /// </summary>
    /// <param name="subject">El subject asociado con los tokens que se van a recuperar.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La secuencia con los tokens correspondientes.</returns>
    public virtual IAsyncEnumerable<Token<TUser>> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        // Checked eagerly, so an empty subject fails at the call rather than at the first
        // MoveNext.
        if (string.IsNullOrEmpty(subject)) {
            throw new ArgumentException(OpenIdResources.ID0198, nameof(subject));
        }

        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<Token<TUser>> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            IQueryable<Token<TUser>> query = BaseDeDatos.Tokens
                .AsNoTracking()
                .Include(token => token.Application)
                .Include(token => token.Authorization);
            query = query.Where(token => token.UserId == subject);

            await foreach (Token<TUser> token in query.AsAsyncEnumerable()) {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Recupera el identificador de la aplicación asociado con un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El identificador de la aplicación asociado con el token.</returns>
    public virtual ValueTask<string?> GetApplicationIdAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        return new ValueTask<string?>(token.ApplicationId);
    }

    /// <summary>
    /// Ejecuta la consulta proporcionada y devuelve el primer resultado.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if needed.</param>
    /// <returns>The first element returned when executing the query.</returns>
    public virtual async ValueTask<TResult?> GetAsync<TState, TResult>(
        Func<IQueryable<Token<TUser>>, TState, IQueryable<TResult>> query,
        TState state, CancellationToken cancellationToken)
    {
        if (query is null) {
            throw new ArgumentNullException(nameof(query));
        }

        // Unlike CountAsync, the set passed to the caller's query here already includes the
        // application and authorization. Returns default when the query yields nothing.
        return await query(BaseDeDatos.Tokens.AsNoTracking()
                .Include(token => token.Application)
                .Include(token => token.Authorization), state)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Recupera el identificador de autorización asociado con un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El identificador de autorización asociado con el token.</returns>
    public virtual ValueTask<string?> GetAuthorizationIdAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        return new ValueTask<string?>(token.AuthorizationId);
    }

    /// <summary>
    /// Recupera la fecha de creación en tiempo universal coordinado (UTC) asociada a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La fecha UTC de creación asociada al token.</returns>
    public virtual ValueTask<DateTimeOffset?> GetCreationDateAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        DateTimeOffset? validation = token.CreationDate;
        if (validation is null) {
            return new ValueTask<DateTimeOffset?>(validation);
        }

        return new ValueTask<DateTimeOffset?>(token.CreationDate);
    }

    /// <summary>
    /// Recupera la fecha de expiración en tiempo universal coordinado (UTC) asociada a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La fecha de expiración UTC asociada a un token.</returns>
    public virtual ValueTask<DateTimeOffset?> GetExpirationDateAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        DateTimeOffset? validation = token.ExpirationDate;
        if (validation is null) {
            return new ValueTask<DateTimeOffset?>(validation);
        }

        return new ValueTask<DateTimeOffset?>(token.ExpirationDate);
    }

    /// <summary>
    /// Método que devuelve el identificador único asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Identificador único asociado al token.</returns>
    public virtual ValueTask<string?> GetIdAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        return new ValueTask<string?>(token.Id);
    }

    /// <summary>
    /// Recupera la carga útil asociada con un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La carga útil asociada con el token.</returns>
    public virtual ValueTask<string?> GetPayloadAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        return new ValueTask<string?>(token.Payload);
    }

    /// <summary>
    /// Recupera las propiedades asociadas a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>The properties associated with the token.</returns>
    public virtual ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // A token with no stored properties yields an empty dictionary, never null.
        if (token.Properties is null) {
            return new ValueTask<ImmutableDictionary<string, JsonElement>>(ImmutableDictionary.Create<string, JsonElement>());
        }

        // The stored dictionary is copied into an immutable one, so callers cannot change the
        // entity through the result.
        return new ValueTask<ImmutableDictionary<string, JsonElement>>(ImmutableDictionary.CreateRange(token.Properties));
    }

    /// <summary>
    /// Recupera la fecha de canje en tiempo universal coordinado (UTC) asociada a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La fecha de canje UTC asociada a un token.</returns>
    public virtual ValueTask<DateTimeOffset?> GetRedemptionDateAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        DateTimeOffset? validation = token.RedemptionDate;
        if (validation is null) {
            return new ValueTask<DateTimeOffset?>(validation);
        }

        return new ValueTask<DateTimeOffset?>(token.RedemptionDate);
    }

    /// <summary>
    /// Recupera el identificador de referencia asociado a un token.
    /// </summary>
    /// <remarks>
    /// Los identificadores de referencia se usan en la base de datos en lugar de las cargas de tokens para impedir que se filtren
    /// accidentalmente por canales inseguros, como el correo electrónico, el registro o los registros de eventos.
    /// Además, pueden ayudar a reducir la huella del token, ya que los identificadores de referencia suelen ocupar menos espacio,
    /// sobre todo si durante la criptografía se aplica una clave simétrica (aumenta considerablemente el tamaño de las cargas útiles).
    /// </remarks>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El identificador de referencia asociado al token.</returns>
    public virtual ValueTask<string?> GetReferenceIdAsync(Token<TUser> token, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        return new ValueTask<string?>(token.ReferenceId);
    }

    /// <summary>
    /// Recupera el status asociado con un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El status asociado al token.</returns>
    public virtual ValueTask<string?> GetStatusAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // The enum is converted back to its string form with ValorEnum, which is the counterpart
        // of MapeaEnum in SetStatusAsync.
        return new ValueTask<string?>(token.Status.ValorEnum());
    }

    /// <summary>
    /// Recupera el subject asociado con un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El subject asociado con el token.</returns>
    public virtual ValueTask<string?> GetSubjectAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        return new ValueTask<string?>(token.UserId);
    }

    /// <summary>
    /// Recupera el tipo asociado con un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>El tipo asociado con el token.</returns>
    public virtual ValueTask<string?> GetTypeAsync(Token<TUser> token, CancellationToken cancellationToken)
    {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // The enum is converted back to its string form with ValorEnum, which is the counterpart
        // of MapeaEnum in SetTypeAsync.
        return new ValueTask<string?>(token.Type.ValorEnum());
    }

    /// <summary>
    /// Instancia un nuevo objeto de token.
    /// </summary>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Una nueva instancia de token.</returns>
    /// <exception cref="InvalidOperationException">No se pudo crear una entidad del tipo token.</exception>
    public virtual ValueTask<Token<TUser>> InstantiateAsync(CancellationToken cancellationToken)
    {
        // If the entity cannot be constructed, the failure comes back as a faulted ValueTask
        // instead of being thrown synchronously. Callers see InvalidOperationException when they
        // await the result.
        try {
            return new ValueTask<Token<TUser>>(Activator.CreateInstance<Token<TUser>>());
        } catch (MemberAccessException exception) {
            return new ValueTask<Token<TUser>>(Task.FromException<Token<TUser>>(
                new InvalidOperationException(OpenIdResources.ID0248, exception)));
        }
    }

    /// <summary>
    /// Se ejecuta una secuencia de modelos de tokens que representan el resultado de la consulta.
    /// </summary>
    /// <param name="count">El número de resultados que se van a devolver.</param>
    /// <param name="offset">El número de resultados que se omitirán.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Una secuencia de modelos de tokens que representan los resultados de la consulta.</returns>
    public virtual async IAsyncEnumerable<Token<TUser>> ListAsync(int? count, int? offset,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Ordering by Id comes before Skip and Take so that paging is stable between calls.
        IQueryable<Token<TUser>> query = BaseDeDatos.Tokens
            .AsNoTracking()
            .Include(token => token.Application)
            .Include(token => token.Authorization)
            .OrderBy(token => token.Id);

        // Skip is applied before Take. For example, offset 20 and count 10 return the 21st through
        // 30th tokens by Id, and either value left null means no limit on that side.
        if (offset.HasValue) {
            query = query.Skip(offset.Value);
        }

        if (count.HasValue) {
            query = query.Take(count.Value);
        }

        await foreach (Token<TUser> token in query.AsAsyncEnumerable()) {
            yield return token;
        }
    }

    /// <summary>
    /// Ejecuta la consulta proporcionada y devuelve el resultado.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if needed.</param>
    /// <returns>The elements returned when executing the specified query.</returns>
    public virtual IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
        Func<IQueryable<Token<TUser>>, TState, IQueryable<TResult>> query,
        TState state,
        CancellationToken cancellationToken)
    {
        // Validated outside the iterator so that a null query throws when the method is called.
        if (query is null) {
            throw new ArgumentNullException(nameof(query));
        }

        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<TResult> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The caller's projection is applied to an untracked set that already includes the
            // navigations, and the results are streamed one at a time.
            await foreach (TResult element in query(BaseDeDatos.Tokens.AsNoTracking()
                .Include(token => token.Application)
                .Include(token => token.Authorization), state).AsAsyncEnumerable()) {
                yield return element;
            }
        }
    }

    /// <summary>
    /// Elimina asíncronamente todos los tokens creados antes de una fecha y hora determinadas.
    /// </summary>
    /// <param name="threshold">La fecha y hora.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken) {
        List<Exception>? exceptions = null;
        long result = 0;
        // The threshold is copied into a local that the batch query closes over, so every batch
        // compares against the same instant.
        DateTimeOffset date = threshold;

        // Expired or invalid tokens are deleted in batches of at most 1,000, for at most 1,000
        // batches, so one call handles at most 1,000 × 1,000 = 1,000,000 rows. The loop ends early
        // at the first batch that comes back empty.
        for (int index = 0; index < 1_000; index++) {
            // Cancellation is checked before each batch starts, so batches that have already
            // finished stay finished when the call is cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            // Each batch runs through the unit of work on its own, and the closure returns the
            // size of the batch it read.
            int count = await UnidadDeTrabajo.EjecutaAsync(async () => {
                // A token is pruned only if it was created before the threshold and at least one
                // of these holds: its status is neither Inactive nor Valid, its authorization
                // exists and is not Valid, or it expired before the threshold. Because && binds
                // tighter than ||, the three alternatives group exactly as written.
                List<Token<TUser>> tokens = await BaseDeDatos.Tokens.AsNoTracking()
                    .Where(token => token.CreationDate < date)
                    .Where(token => token.Status != Status.Inactive && token.Status != Status.Valid ||
                                    token.Authorization != null && token.Authorization.Status != Status.Valid ||
                                    token.ExpirationDate < date)
                    .OrderBy(token => token.Id)
                    .Take(1_000)
                    .ToListAsync(cancellationToken);

                if (tokens.Count > 0) {
                    foreach (Token<TUser> token in tokens) {
                        // A failed deletion does not stop the batch. The exception is kept, and
                        // the remaining tokens are still attempted.
                        try {
                            await BaseDeDatos.DeleteTokenAsync(token, cancellationToken);
                        } catch (Exception exception) when (!exception.IsFatal()) {
                            // The list is created only on the first failure, so null afterwards
                            // means every deletion succeeded.
                            exceptions ??= [];
                            exceptions.Add(exception);
                        }
                    }
                }

                return tokens.Count;
            });

            if (count is 0) {
                break;
            }

            // The total adds up the size of each batch read, not the number of rows confirmed
            // deleted.
            result += count;
        }

        // Any collected failure is reported once, after all batches have run. In that case the
        // running total is not returned.
        if (exceptions is not null) {
            throw new AggregateException(OpenIdResources.ID0249, exceptions);
        }

        return result;
    }

    /// <summary>
    /// Revoca el status de los tokens correspondientes a los criterios especificados.
    /// </summary>
    /// <param name="subject">El subject que determina los tokens que se van a revocar.</param>
    /// <param name="client">El client que determina los tokens que se van a revocar.</param>
    /// <param name="status">El status que determina los tokens que se van a revocar.</param>
    /// <param name="type">El tipo que determina los tokens que se van a revocar.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask<long> RevokeAsync(string? subject, string? client,
        string? status, string? type, CancellationToken cancellationToken) {
        // Each filter that is null or empty is skipped. With all four empty, every token in the
        // store gets revoked.
        IQueryable<Token<TUser>> query = BaseDeDatos.Tokens.AsNoTracking();

        if (!string.IsNullOrEmpty(subject)) {
            query = query.Where(token => token.UserId == subject);
        }

        if (!string.IsNullOrEmpty(client)) {
            query = query.Where(token => token.ApplicationId == client);
        }

        if (!string.IsNullOrEmpty(status)) {
            // The status string is converted once, outside the lambda, so the query compares enum
            // values.
            Status s = status.MapeaEnum<Status>();
            query = query.Where(token => token.Status == s);
        }

        if (!string.IsNullOrEmpty(type)) {
            TokenType t = type.MapeaEnum<TokenType>();
            query = query.Where(token => token.Type == t);
        }

        List<Exception>? exceptions = null;
        long result = 0;
        // All matching tokens are loaded into memory first and then updated one at a time, with no
        // batching.
        List<Token<TUser>> tokens = await query.ToListAsync(cancellationToken);
        foreach (Token<TUser> token in tokens) {
            // The status is set before UpdateAsync, so the update writes Revoked along with a new
            // concurrency stamp.
            token.Status = Status.Revoked;
            // A failed update does not stop the loop. The result counts only tokens whose update
            // succeeded, so 3 matches with 1 failure adds 2 before the AggregateException is
            // thrown.
            try {
                await UpdateAsync(token, cancellationToken);
                result++;
            } catch (Exception exception) when (!exception.IsFatal()) {
                exceptions ??= new List<Exception>();
                exceptions.Add(exception);
            }
        }

        // Failures are reported together after every token has been attempted. Tokens updated
        // before a failure stay revoked.
        if (exceptions is not null) {
            throw new AggregateException(OpenIdResources.ID0249, exceptions);
        }

        return result;
    }

    /// <summary>
    /// Revoca el status de tokens asociados a una determinada aplicación.
    /// </summary>
    /// <param name="identifier">El identificador de aplicación.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask<long> RevokeByApplicationIdAsync(string identifier, CancellationToken cancellationToken) {
        if (string.IsNullOrEmpty(identifier)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(identifier));
        }

        List<Exception>? exceptions = null;
        long result = 0;

        string key = identifier;

        // The navigations are loaded here as well, so each revoked entity reaches UpdateAsync with
        // its application and authorization populated.
        List<Token<TUser>> tokens = await BaseDeDatos.Tokens
            .AsNoTracking()
            .Include(token => token.Application)
            .Include(token => token.Authorization)
            .Where(token => token.ApplicationId!.Equals(key))
            .ToListAsync(cancellationToken);
        foreach (Token<TUser> token in tokens) {
            // Same per-token rule as RevokeAsync: set Revoked, update, and collect any failure
            // instead of stopping.
            token.Status = Status.Revoked;
            try {
                await UpdateAsync(token, cancellationToken);
                result++;
            } catch (Exception exception) when (!exception.IsFatal()) {
                exceptions ??= new List<Exception>();
                exceptions.Add(exception);
            }
        }

        // The count is lost whenever at least one token failed, because the aggregate exception is
        // thrown instead of returning it.
        if (exceptions is not null) {
            throw new AggregateException(OpenIdResources.ID0249, exceptions);
        }

        return result;
    }

    /// <summary>
    /// Revoca el status de los tokens con un identificador de autorización determinado.
    /// </summary>
    /// <param name="identifier">El identificador de autorización.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask<long> RevokeByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken) {
        if (string.IsNullOrEmpty(identifier)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(identifier));
        }

        List<Exception>? exceptions = null;
        long result = 0;

        string key = identifier;

        List<Token<TUser>> tokens = await BaseDeDatos.Tokens
            .AsNoTracking()
            .Include(token => token.Application)
            .Include(token => token.Authorization)
            .Where(token => token.AuthorizationId!.Equals(key))
            .ToListAsync(cancellationToken);
        foreach (Token<TUser> token in tokens) {
            // Same per-token rule as RevokeAsync: each update gets a fresh concurrency stamp, and
            // only successful updates are counted.
            token.Status = Status.Revoked;
            try {
                await UpdateAsync(token, cancellationToken);
                result++;
            } catch (Exception exception) when (!exception.IsFatal()) {
                exceptions ??= new List<Exception>();
                exceptions.Add(exception);
            }
        }

        if (exceptions is not null) {
            throw new AggregateException(OpenIdResources.ID0249, exceptions);
        }

        return result;
    }

    /// <summary>
    /// Revoca todos los tokens con un subject determinado.
    /// </summary>
    /// <param name="subject">El subject.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken) {
        // An empty subject is rejected here, unlike RevokeAsync, where an empty subject just drops
        // that filter.
        if (string.IsNullOrEmpty(subject)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(subject));
        }

        List<Exception>? exceptions = null;
        long result = 0;

        List<Token<TUser>> tokens = await BaseDeDatos.Tokens
            .AsNoTracking()
            .Include(token => token.Application)
            .Include(token => token.Authorization)
            .Where(token => token.UserId == subject)
            .ToListAsync(cancellationToken);
        foreach (Token<TUser> token in tokens) {
            // Same per-token rule as RevokeAsync: revoke, update, count successes, and collect
            // failures to throw them together.
            token.Status = Status.Revoked;
            try {
                await UpdateAsync(token, cancellationToken);
                result++;
            } catch (Exception exception) when (!exception.IsFatal()) {
                exceptions ??= new List<Exception>();
                exceptions.Add(exception);
            }
        }

        if (exceptions is not null) {
            throw new AggregateException(OpenIdResources.ID0249, exceptions);
        }

        return result;
    }

    /// <summary>
    /// Establece el identificador de la aplicación asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="identifier">El identificador de la aplicación.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask SetApplicationIdAsync(Token<TUser> token, string? identifier, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // A non-empty id has to name an existing application, otherwise InvalidOperationException
        // is thrown and the token is left unchanged.
        if (!string.IsNullOrEmpty(identifier)) {
            string? key = identifier;

            token.Application = await BaseDeDatos.Applications
                                    .Where(application => application.Id.Equals(key))
                                    .FirstOrDefaultAsync(cancellationToken) ??
                                throw new InvalidOperationException(OpenIdResources.ID0250);

            // The foreign key is copied from the loaded entity, which keeps it consistent with the
            // navigation.
            token.ApplicationId = token.Application.Id;
        } else {
            // Null or empty detaches the application, clearing the navigation and the key together
            // so they cannot disagree.
            token.Application = null;
            token.ApplicationId = null;
        }
    }

    /// <summary>
    /// Establece el identificador de autorización asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="identifier">El identificador de autorización.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask SetAuthorizationIdAsync(Token<TUser> token, string? identifier, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // A non-empty id has to name an existing authorization, otherwise
        // InvalidOperationException is thrown and the token is left unchanged.
        if (!string.IsNullOrEmpty(identifier)) {
            string? key = identifier;

            token.Authorization = await BaseDeDatos.Authorizations
                .Where(authorization => authorization.Id.Equals(key))
                .FirstOrDefaultAsync(cancellationToken) ??
                                  throw new InvalidOperationException(OpenIdResources.ID0251);

            // The key is taken from the loaded authorization, which keeps it consistent with the
            // navigation.
            token.AuthorizationId = token.Authorization.Id;
        } else {
            // Null or empty clears both the navigation and the key.
            token.Authorization = null;
            token.AuthorizationId = null;
        }
    }

    /// <summary>
    /// Establece la fecha de creación en tiempo universal coordinado (UTC) asociada a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="date">La fecha UTC de creación.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetCreationDateAsync(Token<TUser> token, DateTimeOffset? date, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // Only the in-memory entity changes here. Nothing is persisted until UpdateAsync or
        // CreateAsync runs.
        token.CreationDate = date;

        return default;
    }

    /// <summary>
    /// Establece la fecha de expiración en tiempo universal coordinado (UTC) asociada a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="date">La fecha UTC de expiración.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetExpirationDateAsync(Token<TUser> token, DateTimeOffset? date, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // Only the entity changes here. Persisting it is left to UpdateAsync.
        token.ExpirationDate = date;

        return default;
    }

    /// <summary>
    /// Establece la carga útil asociada a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="payload">La carga útil.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetPayloadAsync(Token<TUser> token, string? payload, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // Only the entity changes here. Persisting it is left to UpdateAsync.
        token.Payload = payload;

        return default;
    }

    /// <summary>
    /// Establece las propiedades asociadas con el token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="properties">Las propiedades.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetPropertiesAsync(Token<TUser> token,
        ImmutableDictionary<string, JsonElement>? properties, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // Null and empty inputs are both stored as null. Reading them back through
        // GetPropertiesAsync yields an empty dictionary in both cases.
        if (properties is null or {Count: <= 0}) {
            token.Properties = null;

            return default;
        }

        // A mutable copy is stored, so the entity does not share the caller's immutable instance.
        token.Properties = new Dictionary<string, JsonElement>(properties);

        return default;
    }

    /// <summary>
    /// Establece la fecha de canje en tiempo universal coordinado (UTC) asociada a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="date">La fecha de canje UTC.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetRedemptionDateAsync(Token<TUser> token, DateTimeOffset? date, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // Only the entity changes here. Persisting it is left to UpdateAsync.
        token.RedemptionDate = date;

        return default;
    }

    /// <summary>
    /// Establece el identificador de referencia asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="identifier">El identificador de referencia.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetReferenceIdAsync(Token<TUser> token, string? identifier, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // The value is stored as given. Null is allowed, and it leaves the token with no reference
        // id.
        token.ReferenceId = identifier;

        return default;
    }

    /// <summary>
    /// Establece el status asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="status">El status.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetStatusAsync(Token<TUser> token, string? status, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // A null status throws ArgumentException. Any other string goes to MapeaEnum for
        // conversion.
        token.Status = status?.MapeaEnum<Status>() ?? throw new ArgumentException("Invalid status");

        return default;
    }

    /// <summary>
    /// Establece el subject asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="subject">El subject.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetSubjectAsync(Token<TUser> token, string? subject, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // The value is stored as given. Null is allowed, and it clears the subject.
        token.UserId = subject;

        return default;
    }

    /// <summary>
    /// Establece el tipo asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="type">El tipo.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual ValueTask SetTypeAsync(Token<TUser> token, string? type, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // A null type throws ArgumentException. Any other string goes to MapeaEnum for conversion.
        token.Type = type?.MapeaEnum<TokenType>() ?? throw new ArgumentException("Invalid type");

        return default;
    }

    /// <summary>
    /// Actualiza un token existente en el almacén.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public virtual async ValueTask UpdateAsync(Token<TUser> token, CancellationToken cancellationToken) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // The previous stamp has to be read before it is overwritten, because the broker receives
        // it to check against the stored row.
        string? concurrencyToken = token.ConcurrencyToken;

        // Every successful update leaves the entity with a new random stamp, so a second writer
        // still holding the old stamp will fail its own update.
        token.ConcurrencyToken = Guid.NewGuid().ToString();

        try {
            await BaseDeDatos.UpdateTokenAsync(token, concurrencyToken, cancellationToken);
        } catch (DbUpdateConcurrencyException exception) {
            throw new ConcurrencyException(OpenIdResources.ID0247, exception);
        }
    }
    
    /// <summary>
    /// Obtiene una secuencia de token asociada con el identificador de sesión especificado.
    /// </summary>
    /// <param name="identifier">El identificador de sesión asociado con los tokens que se van a recuperar.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>La secuencia con los tokens correspondientes.</returns>
    public IAsyncEnumerable<Token<TUser>> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default) {
        // Checked eagerly, so an empty identifier fails at the call rather than when enumeration
        // begins.
        if (string.IsNullOrEmpty(identifier)) {
            throw new ArgumentException(OpenIdResources.ID0195, nameof(identifier));
        }

        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<Token<TUser>> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken) {
            IQueryable<Token<TUser>> query = BaseDeDatos.Tokens
                .AsNoTracking()
                .Include(token => token.Application)
                .Include(token => token.Authorization);
            query = query.Where(token => token.SessionId!.Equals(identifier));

            await foreach (Token<TUser> token in query.AsAsyncEnumerable()) {
                yield return token;
            }
        }
    }

    ///<inheritdoc/>
    public ValueTask<string?> GetSessionIdAsync(Token<TUser> token, CancellationToken cancellationToken = default) {
        // The stored session id is returned as a string. Null stays null.
        return ValueTask.FromResult(token.SessionId?.ToString());
    }

    /// <summary>
    /// Establece el identificador de sesión asociado a un token.
    /// </summary>
    /// <param name="token">El token.</param>
    /// <param name="identifier">El identificador de sesión.</param>
    /// <param name="cancellationToken">Un <see cref="CancellationToken"/> utilizado para anular la operación asíncrona, si es necesario.</param>
    /// <returns>Un <see cref="ValueTask"/> que representa el resultado de la operación asíncrona.</returns>
    public async ValueTask SetSessionIdAsync(Token<TUser> token, string? identifier, CancellationToken cancellationToken = default) {
        if (token is null) {
            throw new ArgumentNullException(nameof(token));
        }

        // A non-empty id has to match an existing session, otherwise InvalidOperationException is
        // thrown before the token is touched.
        if (!string.IsNullOrEmpty(identifier)) {
            string? key = identifier;

            token.Session = await BaseDeDatos.Sessions
                .Where(session => session.Id.Equals(key))
                .FirstOrDefaultAsync(cancellationToken) ??
                            throw new InvalidOperationException(OpenIdResources.ID0250);

            // The key is taken from the loaded session, which keeps it consistent with the
            // navigation.
            token.SessionId = token.Session.Id;
        } else {
            // Null or empty clears both the navigation and the key.
            token.Session = null;
            token.SessionId = null;
        }
    }
}
