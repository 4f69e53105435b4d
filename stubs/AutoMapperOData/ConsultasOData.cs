// Sustituto de AutoMapper.AspNet.OData (la variante del fabricante, que ningún registro sirve) y de
// ExtensionesQueryable de Dalrazo.Mvc: aplican las opciones OData de la petición sobre la proyección
// de AutoMapper, tras los filtros de filas (IEntityFilter) registrados en la ruta OData.
using AutoMapper;
using AutoMapper.AspNet.OData.Filters;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace AutoMapper.AspNet.OData.Filters
{
	/// <summary>
	/// Filtro de filas: restringe las filas de su tipo de entidad que una consulta puede ver.
	/// </summary>
	public interface IEntityFilter
	{
		Type TipoEntidad { get; }

		IQueryable Aplica(IQueryable p_consulta);
	}
}

namespace AutoMapper.AspNet.OData
{
	public static class QueryableExtensions
	{
		public static Task<IQueryable<TModel>> GetQueryAsync<TModel, TData>(this IQueryable<TData> query, IMapper mapper,
			ODataQueryOptions<TModel>? options) where TModel : class
			=> Task.FromResult(ConsultaOData.Aplica(query, mapper, options));
	}

	internal static class ConsultaOData
	{
		/// <summary>
		/// Filtra p_consulta con los IEntityFilter de su tipo, la proyecta a TModel expandiendo los
		/// miembros que pide $select/$expand (sin $select, todas las propiedades estructurales) y le
		/// aplica $filter, $orderby, $skip, $top y $count.
		/// </summary>
		public static IQueryable<TModel> Aplica<TData, TModel>(IQueryable<TData> p_consulta, IMapper p_mapper, ODataQueryOptions<TModel>? p_opciones)
		{
			if (p_opciones == null)
			{
				return p_consulta.ProjectTo<TModel>(p_mapper.ConfigurationProvider);
			}

			var servicios = p_opciones.Request.GetRouteServices() ?? p_opciones.Request.HttpContext.RequestServices;
			foreach (var filtro in servicios.GetServices<IEntityFilter>().Where(f => f.TipoEntidad == typeof(TData)))
			{
				p_consulta = (IQueryable<TData>)filtro.Aplica(p_consulta);
			}

			var miembros = new List<string>();
			AgregaMiembros(p_opciones.Context.ElementType as IEdmStructuredType, p_opciones.SelectExpand?.SelectExpandClause, "", miembros, 0);
			var proyeccion = p_consulta.ProjectTo<TModel>(p_mapper.ConfigurationProvider, null, miembros.Distinct().ToArray());

			if (p_opciones.SelectExpand != null)
			{
				p_opciones.Request.ODataFeature().SelectExpandClause = p_opciones.SelectExpand.SelectExpandClause;
			}
			return (IQueryable<TModel>)p_opciones.ApplyTo(proyeccion, AllowedQueryOptions.Select | AllowedQueryOptions.Expand);
		}

		private static void AgregaMiembros(IEdmStructuredType? p_tipo, SelectExpandClause? p_clausula, string p_prefijo,
			List<string> p_miembros, int p_profundidad)
		{
			if (p_tipo == null || p_profundidad > 4) return;
			var todos = p_clausula == null || p_clausula.AllSelected;
			if (todos)
			{
				p_miembros.AddRange(p_tipo.StructuralProperties().Select(p => p_prefijo + ClrNombre(p)));
			}
			if (p_clausula == null) return;
			foreach (var item in p_clausula.SelectedItems)
			{
				switch (item)
				{
					case PathSelectItem seleccion when seleccion.SelectedPath.LastSegment is PropertySegment propiedad:
						p_miembros.Add(p_prefijo + ClrNombre(propiedad.Property));
						break;
					case ExpandedNavigationSelectItem expansion when expansion.PathToNavigationProperty.LastSegment is NavigationPropertySegment navegacion:
						var nombre = p_prefijo + ClrNombre(navegacion.NavigationProperty);
						p_miembros.Add(nombre);
						AgregaMiembros(navegacion.NavigationProperty.ToEntityType(), expansion.SelectAndExpand, nombre + ".", p_miembros, p_profundidad + 1);
						break;
				}
			}
		}

		private static string ClrNombre(IEdmProperty p_propiedad) => p_propiedad.Name;
	}
}

namespace Dalrazo.Mvc.Extensiones
{
	public static class ExtensionesQueryable
	{
		/// <summary>
		/// Aplica las opciones OData a la consulta proyectada a <typeparamref name="TModel"/>.
		/// </summary>
		public static Task<IQueryable<TModel>> ApplyQueryAsync<TData, TModel>(this IQueryable<TData> source, IMapper mapper,
			ODataQueryOptions<TModel>? options, CancellationToken cancellationToken = default)
			=> Task.FromResult(AutoMapper.AspNet.OData.ConsultaOData.Aplica(source, mapper, options));

		/// <summary>
		/// Aplica las opciones OData a una entidad; null si $filter la excluye.
		/// </summary>
		public static Task<TModel?> ApplyQueryAsync<TData, TModel>(this TData source, IMapper mapper,
			ODataQueryOptions<TModel>? options, CancellationToken cancellationToken = default)
			=> Task.FromResult(AutoMapper.AspNet.OData.ConsultaOData.Aplica(new[] { source }.AsQueryable(), mapper, options).FirstOrDefault());
	}
}
