using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using Dalrazo.Bd.Servicios;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.Extensions;
using Dalrazo.Utilidades;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;

/// <summary>
/// Proporciona métodos para operar con autorizaciones en un servidor OpenId con EntityFramework
/// </summary>
public class OpenIdEntityFrameworkCoreAuthorizationStore<TUser>
   : IOpenIdAuthorizationStore<Modelos.Dominio.Authorization<TUser>>
   where TUser : User<TUser>
{
   /// <summary>
   /// Construye una instancia de <see cref="OpenIdEntityFrameworkCoreAuthorizationStore{TUser}"/>
   /// </summary>
   /// <param name="baseDeDatos">El broker de la base de datos</param>
   /// <param name="unidadDeTrabajo">La unidad de trabajo</param>
   public OpenIdEntityFrameworkCoreAuthorizationStore(
      IBrokerBaseDeDatos<TUser> baseDeDatos,
      IUnidadDeTrabajo unidadDeTrabajo)
   {
      // The database broker is required, and a null value throws right away.
      BaseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
      UnidadDeTrabajo = unidadDeTrabajo;
   }

   /// <summary>
   /// El broker de la base de datos
   /// </summary>
   protected IBrokerBaseDeDatos<TUser> BaseDeDatos { get; }

   /// <summary>
   /// La unidad de trabajo
   /// </summary>
   public IUnidadDeTrabajo UnidadDeTrabajo { get; }

   /// <summary>
   /// Cuenta las autorizaciones
   /// </summary>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual async ValueTask<long> CountAsync(
      CancellationToken cancellationToken)
      => await BaseDeDatos.Authorizations
         .AsNoTracking()
         .LongCountAsync(cancellationToken);

   /// <summary>
   /// Cuenta las autorizaciones
   /// </summary>
   /// <param name="query">La consulta</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <typeparam name="TResult">El tipo de dato resultado</typeparam>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual async ValueTask<long> CountAsync<TResult>(
      Func<IQueryable<Modelos.Dominio.Authorization<TUser>>, IQueryable<TResult>> query,
      CancellationToken cancellationToken)
   {
      if (query == null)
      {
         throw new ArgumentNullException(nameof(query));
      }

      // The caller's query receives untracked authorizations, and the count is taken over its
      // result.
      return await query(BaseDeDatos.Authorizations.AsNoTracking()).LongCountAsync(cancellationToken);
   }

   /// <summary>
   /// Crea una autorización
   /// </summary>
   /// <param name="authorization">La autorización a crear</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual async ValueTask CreateAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // The authorization is inserted before its scope rows, and a null Scopes collection inserts
      // none.
      await BaseDeDatos.InsertAuthorizationAsync(authorization, cancellationToken);
      if (authorization.Scopes != null)
      {
         foreach (var scope in authorization.Scopes)
         {
            await BaseDeDatos.InsertAuthorizationScopeAsync(scope, cancellationToken);
         }
      }
   }

   /// <summary>
   /// Elimina la autorización
   /// </summary>
   /// <param name="authorization">La autorización a eliminar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual async ValueTask DeleteAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      await UnidadDeTrabajo.EjecutaAsync(async () =>
      {
         // Tokens that reference the authorization are deleted before the authorization itself,
         // all inside one unit of work.
         List<Token<TUser>> tokens = await BaseDeDatos.Tokens
               .Where(token => token.AuthorizationId.Equals(authorization.Id))
               .ToListAsync(cancellationToken);

         foreach (Token<TUser> token in tokens)
         {
            await BaseDeDatos.DeleteTokenAsync(token, cancellationToken);
         }

         await BaseDeDatos.DeleteAuthorizationAsync(authorization, cancellationToken);
      });
   }

   /// <summary>
   /// Encuentra autorizaciones que cumplen los criterios indicados
   /// </summary>
   /// <param name="subject">Asignatario</param>
   /// <param name="client">Cliente</param>
   /// <param name="status">Estado</param>
   /// <param name="type">Tipo</param>
   /// <param name="scopes">Ámbitos</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>Las autorizaciones que cumplen los criterios</returns>
   public virtual async IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> FindAsync(
      string? subject,
      string? client,
      string? status,
      string? type,
      ImmutableArray<string>? scopes,
      [EnumeratorCancellation] CancellationToken cancellationToken)
   {
      var query = BaseDeDatos.Authorizations
         .Include(authorization => authorization.Scopes)
         .AsNoTracking();
      // A null or empty filter value is ignored, so calling with every filter empty returns all
      // authorizations.
      if (!string.IsNullOrEmpty(subject))
      {
         query = query.Where(authorization => authorization.UserId == subject);
      }
      if (!string.IsNullOrEmpty(client))
      {
         query = query.Where(authorization => authorization.ApplicationId == client);
      }
      if (!string.IsNullOrEmpty(status))
      {
         Status statusEnum = Enumeradores.MapeaEnum<Status>(status);
         query = query.Where(authorization => authorization.Status == statusEnum);
      }
      if (!string.IsNullOrEmpty(type))
      {
         AuthorizationType typeEnum = Enumeradores.MapeaEnum<AuthorizationType>(type);
         query = query.Where(authorization => authorization.Type == typeEnum);
      }

      await foreach (Modelos.Dominio.Authorization<TUser>? authorization in
         query.AsAsyncEnumerable())
      {
         // The scope filter runs in memory after the database query. An authorization matches only
         // if it holds every requested scope, and extra scopes are allowed. For example, {openid,
         // profile, email} matches a request for {openid, email} but not one for {openid,
         // offline_access}. An empty request matches every authorization.
         if (scopes.HasValue)
         {
            ImmutableArray<string> authorizationScopes = await GetScopesAsync(
               authorization,
               cancellationToken);
            // Scopes are compared with ordinal, case-sensitive matching, so "OpenId" does not
            // match "openid".
            HashSet<string> authorizationScopesSet = new(
               authorizationScopes,
               StringComparer.Ordinal);

            if (!authorizationScopesSet.IsSupersetOf(scopes.Value))
            {
               continue;
            }
         }
         yield return authorization;
      }
   }

   /// <summary>
   /// Encuentra autorizaciones por id de aplicación
   /// </summary>
   /// <param name="identifier">El identificador de la aplicación</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La autorización que coincide con la clave</returns>
   public virtual IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> FindByApplicationIdAsync(
      string identifier,
      CancellationToken cancellationToken)
   {
      // The argument is validated outside the iterator so the exception is raised when the method
      // is called, not on the first MoveNext.
      if (string.IsNullOrEmpty(identifier))
      {
         throw new ArgumentException(Resources.ID0195, nameof(identifier));
      }

      return FromResultAsync(cancellationToken);

      async IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> FromResultAsync(
         [EnumeratorCancellation] CancellationToken cancellationToken)
      {
         await foreach (var authorization in BaseDeDatos.Authorizations
            .Include(authorization => authorization.Scopes)
            .AsNoTracking()
            .Where(authorization => authorization.ApplicationId!.Equals(identifier))
            .AsAsyncEnumerable())
         {
            yield return authorization;
         }
      }
   }

   /// <summary>
   /// Encuentra una autorización por id
   /// </summary>
   /// <param name="identifier">El identificador de la autorización</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La autorización que coincide con la clave</returns>
   public virtual async ValueTask<Modelos.Dominio.Authorization<TUser>?> FindByIdAsync(
      string identifier,
      CancellationToken cancellationToken)
   {
      if (string.IsNullOrEmpty(identifier))
      {
         throw new ArgumentException(Resources.ID0195, nameof(identifier));
      }

      string key = identifier;

      return await BaseDeDatos.Authorizations
         .Include(authorization => authorization.Scopes)
         .AsNoTracking()
         .FirstOrDefaultAsync(authorization => authorization.Id.Equals(key), cancellationToken);
   }

   /// <summary>
   /// Encuentra las autorizaciones por asignatario
   /// </summary>
   /// <param name="subject">El asignatario</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La autorización que coincide con la clave</returns>
   public virtual IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> FindBySubjectAsync(
      string subject,
      CancellationToken cancellationToken)
   {
      // The argument is validated outside the iterator so the exception is raised when the method
      // is called, not on the first MoveNext.
      if (string.IsNullOrEmpty(subject))
      {
         throw new ArgumentException(Resources.ID0198, nameof(subject));
      }

      return FromResultAsync(cancellationToken);

      async IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> FromResultAsync(
         [EnumeratorCancellation] CancellationToken cancellationToken)
      {
         await foreach (Modelos.Dominio.Authorization<TUser>? authorization in BaseDeDatos
            .Authorizations
            .Include(authorization => authorization.Scopes)
            .AsNoTracking()
            .Where(authorization => authorization.UserId == subject)
            .AsAsyncEnumerable())
         {
            yield return authorization;
         }
      }
   }

   /// <summary>
   /// Obtiene el id de la aplicación
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<string?> GetApplicationIdAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      return authorization.ApplicationId != null
         ? new ValueTask<string?>(authorization.ApplicationId)
         : new ValueTask<string?>((string?)null);
   }

   /// <summary>
   /// Ejecute una consulta personalizada
   /// </summary>
   /// <param name="query">La consulta a ejecutar</param>
   /// <param name="state">El estado de la consulta a ejecutar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <typeparam name="TState">El tipo de estado</typeparam>
   /// <typeparam name="TResult">El tipo de resultado esperado</typeparam>
   /// <returns>La tarea con el resultado de la operación</returns>
   public async virtual ValueTask<TResult?> GetAsync<TState, TResult>(
      Func<IQueryable<Modelos.Dominio.Authorization<TUser>>, TState, IQueryable<TResult>> query,
      TState state, CancellationToken cancellationToken)
   {
      if (query == null)
      {
         throw new ArgumentNullException(nameof(query));
      }
      // The caller's query receives untracked authorizations with their scopes loaded. Only the
      // first result is returned, or default when there is none.
      return await query(BaseDeDatos.Authorizations
         .Include(authorization => authorization.Scopes)
         .AsNoTracking(), state).FirstOrDefaultAsync(cancellationToken);
   }

   /// <summary>
   /// Obtiene la fecha de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<DateTimeOffset?> GetCreationDateAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // A default ValueTask of a nullable type completes with null, which is returned when no
      // creation date is set.
      return authorization.CreationDate == null
         ? new ValueTask<DateTimeOffset?>()
         : new ValueTask<DateTimeOffset?>(authorization.CreationDate);
   }

   /// <summary>
   /// Obtiene el id de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<string> GetIdAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      return new ValueTask<string>(authorization.Id);
   }

   /// <summary>
   /// Obtiene las propiedades de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      return authorization.Properties == null
         ? new ValueTask<ImmutableDictionary<string, JsonElement>>(
            ImmutableDictionary.Create<string, JsonElement>())
         : new ValueTask<ImmutableDictionary<string, JsonElement>>(
            ImmutableDictionary.CreateRange(authorization.Properties));
   }

   /// <summary>
   /// Obtiene los ámbitos de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<ImmutableArray<string>> GetScopesAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // Null Scopes give an empty array. Wrapping Array.Empty avoids allocating a new array.
      return authorization.Scopes == null
         ? new ValueTask<ImmutableArray<string>>(
            ImmutableCollectionsMarshal.AsImmutableArray(Array.Empty<string>()))
         : new ValueTask<ImmutableArray<string>>(authorization.Scopes.Select(scope => scope.ScopeId)
            .ToImmutableArray());
   }

   /// <summary>
   /// Obtiene el estado de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<string> GetStatusAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      return new ValueTask<string>(authorization.Status.ValorEnum()!);
   }

   /// <summary>
   /// Obtiene el asignatario de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<string?> GetSubjectAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      return new ValueTask<string?>(authorization.UserId);
   }

   /// <summary>
   /// Obtiene el tipo de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public virtual ValueTask<string> GetTypeAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      return new ValueTask<string>(authorization.Type.ValorEnum()!);
   }

   /// <summary>
   /// Crea una instancia de una autorización
   /// </summary>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con la instancia de la autorización</returns>
   public virtual ValueTask<Modelos.Dominio.Authorization<TUser>> InstantiateAsync(
      CancellationToken cancellationToken)
   {
      try
      {
         // Activator throws MissingMethodException, which derives from MemberAccessException, when
         // the type has no accessible parameterless constructor. That case is returned as a
         // faulted task rather than thrown directly.
         return new ValueTask<Modelos.Dominio.Authorization<TUser>>(Activator
            .CreateInstance<Modelos.Dominio.Authorization<TUser>>());
      }
      catch (MemberAccessException exception)
      {
         return new ValueTask<Modelos.Dominio.Authorization<TUser>>(
            Task.FromException<Modelos.Dominio.Authorization<TUser>>(
               new InvalidOperationException(
                  Resources.ID0242,
                  exception)));
      }
   }

   /// <summary>
   /// Lista autorizaciones
   /// </summary>
   /// <param name="count">La cantidad</param>
   /// <param name="offset">El desplazamiento</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La asincronía con el resultado de la operación</returns>
   public virtual async IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> ListAsync(
      int? count, int? offset,
      [EnumeratorCancellation] CancellationToken cancellationToken)
   {
      // Ordering by Id before Skip and Take gives stable pages. For example, offset 20 with count
      // 10 returns the 21st to 30th authorizations in Id order. Either value may be omitted.
      IQueryable<Modelos.Dominio.Authorization<TUser>> query = BaseDeDatos.Authorizations
         .Include(authorization => authorization.Scopes)
         .AsNoTracking()
         .OrderBy(authorization => authorization.Id);
      if (offset.HasValue)
      {
         query = query.Skip(offset.Value);
      }
      if (count.HasValue)
      {
         query = query.Take(count.Value);
      }
      await foreach (var authorization in query.AsAsyncEnumerable())
      {
         yield return authorization;
      }
   }

   /// <summary>
   /// Lista autorizaciones
   /// </summary>
   /// <param name="query">La consulta</param>
   /// <param name="state">El estado de la consulta</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <typeparam name="TState">El tipo de estado</typeparam>
   /// <typeparam name="TResult">El tipo de resultado</typeparam>
   /// <returns>La asincronía con el resultado de la operación</returns>
   public virtual IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
      Func<IQueryable<Modelos.Dominio.Authorization<TUser>>, TState, IQueryable<TResult>> query,
      TState state,
      CancellationToken cancellationToken)
   {
      // The query is checked outside the iterator so a null query throws at call time. The query
      // itself only runs when the result is enumerated.
      if (query == null)
      {
         throw new ArgumentNullException(nameof(query));
      }

      return FromResultAsync(cancellationToken);

      async IAsyncEnumerable<TResult> FromResultAsync(
         [EnumeratorCancellation] CancellationToken cancellationToken)
      {
         await foreach (var result in query(BaseDeDatos.Authorizations.Include(authorization => authorization.Scopes)
            .AsNoTracking(), state).AsAsyncEnumerable())
         {
            yield return result;
         }
      }
   }

   /// <summary>
   /// Elimina las autorizaciones que cumplen el criterio
   /// </summary>
   /// <param name="threshold">El criterio</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public async virtual ValueTask<long> PruneAsync(
      DateTimeOffset threshold,
      CancellationToken cancellationToken)
   {
      long count = 0;
      List<Exception>? exceptions = null!;
      // Pruning runs in batches of at most 1,000 rows and stops after at most 1,000 batches, so
      // one call removes at most 1,000,000 authorizations. Anything left over is picked up by the
      // next call.
      for (int i = 0; i < 1_000; i++)
      {
         // Cancellation is checked only between batches, so a batch that has already started runs
         // to its end.
         cancellationToken.ThrowIfCancellationRequested();
         // The threshold is copied into a local captured by the query lambda, so Entity Framework
         // sends it as a query parameter.
         var date = threshold;
         // Each batch runs in its own unit of work. Batches finished before a failure or a
         // cancellation stay applied.
         var result = await UnidadDeTrabajo.EjecutaAsync(async () =>
         {
            // An authorization is selected only if it was created before the threshold, has no
            // tokens left, and is either not Valid or is AdHoc. A permanent authorization that is
            // still Valid is never pruned, however old it is. Ordering by Id keeps the order of
            // each batch deterministic.
            var authorizations = await BaseDeDatos.Authorizations
               .AsNoTracking()
               .Include(authorization => authorization.Tokens)
               .Where(
               authorization => 
                     authorization.CreationDate < date
               && (authorization.Status != Status.Valid
               || authorization.Type == AuthorizationType.AdHoc)
               && !authorization.Tokens.Any())
               .OrderBy(authorization => authorization.Id)
               .Take(1000).ToListAsync(cancellationToken);

            foreach (var authorization in authorizations)
            {
               foreach (Token<TUser> token in authorization.Tokens)
               {
                  try
                  {
                     await BaseDeDatos.DeleteTokenAsync(token, cancellationToken);
                  }
                  catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
                  {
                     exceptions ??= new List<Exception>();
                     exceptions.Add(exception);
                  }
               }

               // A failed delete does not stop the batch. Non-fatal errors are collected and
               // thrown together only after every batch has run, so the other rows are still
               // processed.
               try
               {
                  await BaseDeDatos.DeleteAuthorizationAsync(authorization, cancellationToken);
               }
               catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
               {
                  exceptions ??= new List<Exception>();
                  exceptions.Add(exception);
               }
            }

            return authorizations.Count;
         });

         // An empty batch means nothing more matches the criteria, which ends the loop before the
         // 1,000 batch limit.
         if (result == 0)
         {
            break;
         }

         count += result;
      }
      // The count is returned only when no delete failed. Otherwise the collected errors come back
      // as a single AggregateException.
      if (exceptions != null)
      {
         throw new AggregateException(Resources.ID0243, exceptions);
      }
      return count;
   }

   /// <summary>
   /// Revoca una autorización
   /// </summary>
   /// <param name="subject">Asignatario</param>
   /// <param name="client">Cliente</param>
   /// <param name="status">Estado</param>
   /// <param name="type">Tipo</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public async virtual ValueTask<long> RevokeAsync(
      string? subject,
      string? client,
      string? status,
      string? type,
      CancellationToken cancellationToken)
   {
      var query = BaseDeDatos.Authorizations
         .Include(authorization => authorization.Scopes)
         .AsNoTracking();
      if (!string.IsNullOrEmpty(subject))
      {
         query = query.Where(authorization => authorization.UserId == subject);
      }
      if (!string.IsNullOrEmpty(client))
      {
         string key = client;
         query = query.Where(authorization => authorization.ApplicationId == key);
      }
      if (!string.IsNullOrEmpty(status))
      {
         Status statusEnum = Enumeradores.MapeaEnum<Status>(status);
         query = query.Where(authorization => authorization.Status == statusEnum);
      }
      if (!string.IsNullOrEmpty(type))
      {
         AuthorizationType typeEnum = Enumeradores.MapeaEnum<AuthorizationType>(type);
         query = query.Where(authorization => authorization.Type == typeEnum);
      }
      List<Exception>? exceptions = null!;
      long count = 0;
      // The matching rows are loaded first and then updated one by one. A failed update does not
      // stop the others, and the count only includes updates that succeeded.
      var authorizations = await query.ToListAsync(cancellationToken);
      foreach (var authorization in authorizations)
      {
         authorization.Status = Status.Revoked;
         try
         {
            await UpdateAsync(authorization, cancellationToken);
            count++;
         }
         catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
         {
            exceptions ??= new List<Exception>();
            exceptions.Add(exception);
         }
      }
      // Successful revocations stay applied even when this throws. The exception only reports the
      // updates that failed.
      if (exceptions != null)
      {
         throw new AggregateException(Resources.ID0249, exceptions);
      }

      return count;
   }

   /// <summary>
   /// Revoca una autorización por la clave de la aplicación
   /// </summary>
   /// <param name="identifier">La clave</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public async virtual ValueTask<long> RevokeByApplicationIdAsync(
      string identifier,
      CancellationToken cancellationToken)
   {
      if (string.IsNullOrEmpty(identifier))
      {
         throw new ArgumentException(Resources.ID0195, nameof(identifier));
      }
      List<Exception> exceptions = null!;
      long count = 0;
      // Scopes are loaded so the scope sync in UpdateAsync sees the current scopes. Without them,
      // UpdateAsync would delete every stored scope row of each revoked authorization.
      List<Modelos.Dominio.Authorization<TUser>> authorizations = await BaseDeDatos.Authorizations
         .Include(authorization => authorization.Scopes)
         .AsNoTracking()
         .Where(authorization => authorization.ApplicationId!.Equals(identifier))
         .ToListAsync(cancellationToken);
      foreach (Modelos.Dominio.Authorization<TUser> authorization in authorizations)
      {
         authorization.Status = Status.Revoked;
         try
         {
            await UpdateAsync(authorization, cancellationToken);
            ++count;
         }
         catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
         {
            exceptions ??= new List<Exception>();
            exceptions.Add(exception);
         }
      }
      if (exceptions != null) throw new AggregateException(Resources.ID0249, exceptions);
      return count;
   }

   /// <summary>
   /// Revoca una autorización por el asignatario
   /// </summary>
   /// <param name="subject">El asignatario</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea con el resultado de la operación</returns>
   public async virtual ValueTask<long> RevokeBySubjectAsync(
      string subject,
      CancellationToken cancellationToken)
   {
      if (string.IsNullOrEmpty(subject))
      {
         throw new ArgumentException(Resources.ID0195, nameof(subject));
      }
      List<Exception> exceptions = null!;
      long count = 0;
      // Scopes are loaded so the scope sync in UpdateAsync sees the current scopes. Without them,
      // UpdateAsync would delete every stored scope row of each revoked authorization.
      List<Modelos.Dominio.Authorization<TUser>> authorizations = await BaseDeDatos.Authorizations
         .Include(authorization => authorization.Scopes)
         .AsNoTracking()
         .Where(authorization => authorization.UserId == subject)
         .ToListAsync(cancellationToken);
      foreach (Modelos.Dominio.Authorization<TUser> authorization in authorizations)
      {
         authorization.Status = Status.Revoked;
         try
         {
            await UpdateAsync(authorization, cancellationToken);
            ++count;
         }
         catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
         {
            exceptions ??= new List<Exception>();
            exceptions.Add(exception);
         }
      }
      if (exceptions != null) throw new AggregateException(Resources.ID0249, exceptions);
      return count;
   }

   /// <summary>
   /// Establece el id de la aplicación a la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="identifier">El id de la aplicación</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public async virtual ValueTask SetApplicationIdAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      string? identifier,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }

      // A null or empty identifier clears both the navigation and the foreign key.
      if (!string.IsNullOrEmpty(identifier))
      {
         string key = identifier;
         Application<TUser>? entity = await BaseDeDatos.Applications
            .Where(application => application.Id.Equals(key))
            .FirstOrDefaultAsync(cancellationToken);
         // If no application has this key, the exception is thrown before either property is
         // assigned, so the instance is left unchanged.
         authorization.Application = entity ?? throw new InvalidOperationException(Resources.ID0244);
         authorization.ApplicationId = key;
      }
      else
      {
         authorization.Application = null;
         authorization.ApplicationId = null;
      }
   }

   /// <summary>
   /// Establece la fecha a la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="date">La fecha</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual ValueTask SetCreationDateAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      DateTimeOffset? date,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }

      authorization.CreationDate = date;
      return default;
   }

   /// <summary>
   /// Establece las propiedades de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="properties">Las propiedades</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual ValueTask SetPropertiesAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      ImmutableDictionary<string, JsonElement> properties,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // A null or empty dictionary is stored as null, and GetPropertiesAsync turns null back into
      // an empty dictionary.
      if (properties is not { Count: > 0 })
      {
         authorization.Properties = null;
         return default;
      }
      // The values are copied into a mutable dictionary, which is what the entity stores.
      authorization.Properties = new Dictionary<string, JsonElement>(properties);
      return default;
   }

   /// <summary>
   /// Establece los ámbitos de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="scopes">Los ámbitos</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual ValueTask SetScopesAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      ImmutableArray<string> scopes,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // A default or empty array stores null. UpdateAsync treats that as removing every stored
      // scope row.
      if (scopes.IsDefaultOrEmpty)
      {
         authorization.Scopes = null;
         return default;
      }
      if (authorization.Scopes == null)
      {
         authorization.Scopes = new List<AuthorizationScope<TUser>>();
      }
      // The loop iterates over a copy, because removing from the list while enumerating it would
      // throw.
      foreach (var scope in authorization.Scopes.ToList())
      {
         if (!scopes.Contains(scope.ScopeId))
         {
            authorization.Scopes.Remove(scope);
         }
      }

      // Only scopes that are not already present are added, so duplicates in the input produce a
      // single row. New rows take the authorization's current Id.
      foreach (var scope in scopes)
      {
         if (!authorization.Scopes.Any(s => s.ScopeId == scope))
         {
            authorization.Scopes.Add(new AuthorizationScope<TUser>
            {
               AuthorizationId = authorization.Id,
               ScopeId = scope
            });
         }
      }
      return default;
   }

   /// <summary>
   /// Establece el estado de la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="status">El estado</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual ValueTask SetStatusAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      string status,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // A null status throws an ArgumentException before any mapping is attempted.
      authorization.Status = Enumeradores.MapeaEnum<Status>(status ??
         throw new ArgumentException("Invalid status"));
      return default;
   }

   /// <summary>
   /// Establece el asignatario a la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="subject">El asignatario</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual ValueTask SetSubjectAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      string subject,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      authorization.UserId = subject;
      return default;
   }

   /// <summary>
   /// Establece el tipo a la autorización
   /// </summary>
   /// <param name="authorization">La autorización a operar</param>
   /// <param name="type">El tipo</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual ValueTask SetTypeAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      string type,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // A null type throws an ArgumentException before any mapping is attempted.
      authorization.Type = Enumeradores.MapeaEnum<AuthorizationType>(type ??
         throw new ArgumentException("Invalid type"));
      return default;
   }

   /// <summary>
   /// Actualiza una autorización
   /// </summary>
   /// <param name="authorization">La autorización a actualizar</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>La tarea de la operación</returns>
   public virtual async ValueTask UpdateAsync(
      Modelos.Dominio.Authorization<TUser> authorization,
      CancellationToken cancellationToken)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }
      // The stored scope rows are read before the update so they can be compared with the scopes
      // on the instance. The read is untracked so it does not interfere with the update.
      List<AuthorizationScope<TUser>>? scopes = await BaseDeDatos.AuthorizationScopes
         .AsNoTracking()
         .Where(s => s.AuthorizationId == authorization.Id)
         .ToListAsync(cancellationToken);

      // The old concurrency token is kept so the broker can match the stored row. A new token is
      // set before the call, so the instance keeps the new value even if the update fails.
      string? currentConcurrencyToken = authorization.ConcurrencyToken;
      authorization.ConcurrencyToken = Guid.NewGuid().ToString();
      try
      {
         await BaseDeDatos.UpdateAuthorizationAsync(authorization, currentConcurrencyToken, cancellationToken);

         // Stored scopes missing from the instance are deleted, and instance scopes missing from
         // the store are inserted. For example, stored {openid, profile} and instance {openid,
         // email} delete profile, insert email and leave openid untouched. A null Scopes
         // collection deletes every stored scope row.
         foreach (var scope in scopes)
         {
            if (authorization.Scopes == null || !authorization.Scopes.Any(s => s.ScopeId == scope.ScopeId))
            {
               await BaseDeDatos.DeleteAuthorizationScopeAsync(scope, cancellationToken);
            }
         }
         if (authorization.Scopes != null)
         {
            foreach (var scope in authorization.Scopes)
            {
               if (!scopes.Any(s => s.ScopeId == scope.ScopeId))
               {
                  await BaseDeDatos.InsertAuthorizationScopeAsync(scope, cancellationToken);
               }
            }
         }
      }
      catch (DbUpdateConcurrencyException exception)
      {
         throw new OpenIddictExceptions
            .ConcurrencyException(Resources.ID0241, exception);
      }
   }

   #region Opcionales
   /// <summary>
   /// Encuentra una autorización por el identificador de la sesión.
   /// </summary>
   /// <param name="identifier">El identificador de la sesión.</param>
   /// <param name="cancellationToken">Token de cancelación</param>
   /// <returns>
   /// Un <see cref="IAsyncEnumerable{T}"/> que puede utilizarse para
   /// iterar asíncronamente sobre todas las autorizaciones del servidor
   /// que están asociadas con la sesión con el identificador especificado.
   /// </returns>
   public IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> FindBySessionIdAsync(
      string identifier,
      CancellationToken cancellationToken = default)
   {
      // The argument is validated outside the iterator so the exception is raised when the method
      // is called, not on the first MoveNext.
      if (string.IsNullOrEmpty(identifier))
      {
         throw new ArgumentException(Resources.ID0195, nameof(identifier));
      }

      return FromResultAsync(cancellationToken);

      async IAsyncEnumerable<Modelos.Dominio.Authorization<TUser>> FromResultAsync(
         [EnumeratorCancellation] CancellationToken cancellationToken)
      {
         await foreach (var authorization in BaseDeDatos.Authorizations
            .Include(authorization => authorization.Scopes)
            .AsNoTracking()
            .Where(authorization => authorization.SessionId!.Equals(identifier))
            .AsAsyncEnumerable())
         {
            yield return authorization;
         }
      }
   }

   /// <summary>
   /// Recupera el identificador de la sesión asociada con la autorización dada.
   /// </summary>
   /// <param name="authorization">El estado de la autorización.</param>
   /// <param name="cancellationToken">Token de cancelación.</param>
   /// <returns>
   /// Una <see cref="ValueTask{TResult}"/> que representa la operación asíncrona
   /// que puede devolver el identificador de la sesión asociada
   /// con la autorización dada.
   /// </returns>
   public ValueTask<string?> GetSessionIdAsync(
     Modelos.Dominio.Authorization<TUser> authorization,
     CancellationToken cancellationToken = default)
     => ValueTask.FromResult(authorization.SessionId?.ToString());

   /// <summary>
   /// Asocia una sesión con la autorización.
   /// </summary>
   /// <param name="authorization">El estado de la autorización.</param>
   /// <param name="identifier">El identificador de la sesión a asociar con la autorización.</param>
   /// <param name="cancellationToken">Token de cancelación.</param>
   /// <returns>Una <see cref="ValueTask"/> que representa la operación asíncrona.</returns>
   public async ValueTask SetSessionIdAsync(
     Modelos.Dominio.Authorization<TUser> authorization,
     string? identifier,
     CancellationToken cancellationToken = default)
   {
      if (authorization == null)
      {
         throw new ArgumentNullException(nameof(authorization));
      }

      // A null or empty identifier clears both the navigation and the foreign key.
      if (!string.IsNullOrEmpty(identifier))
      {
         string key = identifier;
         Session<TUser>? entity = await BaseDeDatos.Sessions
            .Where(session => session.Id.Equals(key))
            .FirstOrDefaultAsync(cancellationToken);
         // If no session has this key, the exception is thrown before either property is assigned,
         // so the instance is left unchanged.
         authorization.Session = entity ?? throw new InvalidOperationException(Resources.ID0250);
         authorization.SessionId = key;
      }
      else
      {
         authorization.Session = null;
         authorization.SessionId = null;
      }
   }
   #endregion
}
