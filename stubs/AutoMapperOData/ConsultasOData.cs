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
			// $filter y $orderby se aplican sobre la proyección: los miembros que leen también se proyectan.
			var variables = new Dictionary<string, string>();
			AgregaLeidos(p_opciones.Filter?.FilterClause.Expression, variables, miembros);
			for (var orden = p_opciones.OrderBy?.OrderByClause; orden != null; orden = orden.ThenBy)
			{
				AgregaLeidos(orden.Expression, variables, miembros);
			}
			var proyeccion = p_consulta.ProjectTo(p_mapper.ConfigurationProvider, null,
				miembros.Distinct().Select(Expansion<TModel>).ToArray());
			proyeccion = proyeccion.Provider.CreateQuery<TModel>(new TraductorEnumerados(p_mapper).Visit(proyeccion.Expression));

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
			// La clave siempre se proyecta: OData ordena por ella para paginar de forma estable.
			if (p_tipo is IEdmEntityType entidad)
			{
				p_miembros.AddRange(entidad.Key().Select(p => p_prefijo + p.Name));
			}
			var todos = p_clausula == null || p_clausula.AllSelected;
			if (todos)
			{
				p_miembros.AddRange(p_tipo.StructuralProperties().Select(p => p_prefijo + p.Name));
			}
			if (p_clausula == null) return;
			foreach (var item in p_clausula.SelectedItems)
			{
				switch (item)
				{
					case PathSelectItem seleccion when seleccion.SelectedPath.LastSegment is PropertySegment propiedad:
						p_miembros.Add(p_prefijo + propiedad.Property.Name);
						break;
					case ExpandedNavigationSelectItem expansion when expansion.PathToNavigationProperty.LastSegment is NavigationPropertySegment navegacion:
						var nombre = p_prefijo + navegacion.NavigationProperty.Name;
						p_miembros.Add(nombre);
						AgregaMiembros(navegacion.NavigationProperty.ToEntityType(), expansion.SelectAndExpand, nombre + ".", p_miembros, p_profundidad + 1);
						break;
				}
			}
		}

		/// <summary>
		/// Agrega las rutas ("A.B") de los miembros que lee la expresión de $filter o $orderby p_nodo;
		/// p_variables da la ruta de cada variable de las lambdas any/all.
		/// </summary>
		private static void AgregaLeidos(QueryNode? p_nodo, Dictionary<string, string> p_variables, List<string> p_miembros)
		{
			switch (p_nodo)
			{
				case BinaryOperatorNode n:
					AgregaLeidos(n.Left, p_variables, p_miembros);
					AgregaLeidos(n.Right, p_variables, p_miembros);
					break;
				case UnaryOperatorNode n:
					AgregaLeidos(n.Operand, p_variables, p_miembros);
					break;
				case ConvertNode n:
					AgregaLeidos(n.Source, p_variables, p_miembros);
					break;
				case InNode n:
					AgregaLeidos(n.Left, p_variables, p_miembros);
					AgregaLeidos(n.Right, p_variables, p_miembros);
					break;
				case SingleValueFunctionCallNode n:
					foreach (var parametro in n.Parameters) AgregaLeidos(parametro, p_variables, p_miembros);
					break;
				case CountNode n:
					AgregaLeidos(n.Source, p_variables, p_miembros);
					break;
				case LambdaNode n:
					var origen = Ruta(n.Source, p_variables);
					if (origen == null) break;
					p_miembros.Add(origen);
					AgregaLeidos(n.Body, new Dictionary<string, string>(p_variables) { [n.CurrentRangeVariable.Name] = origen + "." }, p_miembros);
					break;
				default:
					var ruta = Ruta(p_nodo, p_variables);
					if (ruta != null) p_miembros.Add(ruta);
					break;
			}
		}

		/// <summary>
		/// La ruta del miembro que designa p_nodo, o null si no designa uno.
		/// </summary>
		private static string? Ruta(QueryNode? p_nodo, Dictionary<string, string> p_variables)
		{
			(QueryNode Origen, string Nombre)? acceso = p_nodo switch
			{
				SingleValuePropertyAccessNode n => (n.Source, n.Property.Name),
				CollectionPropertyAccessNode n => (n.Source, n.Property.Name),
				SingleNavigationNode n => (n.Source, n.NavigationProperty.Name),
				CollectionNavigationNode n => (n.Source, n.NavigationProperty.Name),
				_ => null
			};
			if (acceso == null) return null;
			var prefijo = acceso.Value.Origen switch
			{
				ResourceRangeVariableReferenceNode v => p_variables.GetValueOrDefault(v.Name, ""),
				NonResourceRangeVariableReferenceNode v => p_variables.GetValueOrDefault(v.Name, ""),
				var origen => Ruta(origen, p_variables) is string ruta ? ruta + "." : null
			};
			return prefijo == null ? null : prefijo + acceso.Value.Nombre;
		}

		/// <summary>
		/// Sustituye la copia de un enumerado que AutoMapper proyecta (new E { value__ = x.value__ }) por
		/// la elección entre los valores que da el mapa de enumerados, que SQL sabe filtrar y ordenar.
		/// </summary>
		private sealed class TraductorEnumerados(IMapper p_mapper) : System.Linq.Expressions.ExpressionVisitor
		{
			protected override System.Linq.Expressions.Expression VisitMemberInit(System.Linq.Expressions.MemberInitExpression node)
			{
				if (!node.Type.IsEnum || node.Bindings is not [System.Linq.Expressions.MemberAssignment
					{ Expression: System.Linq.Expressions.MemberExpression { Expression: { Type.IsEnum: true } origen } }])
				{
					return base.VisitMemberInit(node);
				}
				System.Linq.Expressions.Expression resultado = System.Linq.Expressions.Expression.Default(node.Type);
				foreach (var valor in Enum.GetValues(origen.Type))
				{
					resultado = System.Linq.Expressions.Expression.Condition(
						System.Linq.Expressions.Expression.Equal(origen, System.Linq.Expressions.Expression.Constant(valor)),
						System.Linq.Expressions.Expression.Constant(p_mapper.Map(valor, origen.Type, node.Type)), resultado);
				}
				return resultado;
			}
		}

		/// <summary>
		/// La expresión de expansión de AutoMapper para la ruta "A.B.C", con Select en cada colección:
		/// d => d.A.Select(a => a.B.C).
		/// </summary>
		private static System.Linq.Expressions.Expression<Func<TModel, object>> Expansion<TModel>(string p_ruta)
		{
			var parametro = System.Linq.Expressions.Expression.Parameter(typeof(TModel), "d");
			var cuerpo = Accede(parametro, p_ruta.Split('.'));
			return System.Linq.Expressions.Expression.Lambda<Func<TModel, object>>(
				System.Linq.Expressions.Expression.Convert(cuerpo, typeof(object)), parametro);
		}

		private static System.Linq.Expressions.Expression Accede(System.Linq.Expressions.Expression p_origen, string[] p_segmentos)
		{
			if (p_segmentos.Length == 0) return p_origen;
			var elemento = p_origen.Type != typeof(string)
				? p_origen.Type.GetInterfaces().Append(p_origen.Type)
					.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0]
				: null;
			if (elemento != null)
			{
				var x = System.Linq.Expressions.Expression.Parameter(elemento, "x");
				var interior = Accede(x, p_segmentos);
				return System.Linq.Expressions.Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), [elemento, interior.Type],
					p_origen, System.Linq.Expressions.Expression.Lambda(interior, x));
			}
			// AutoMapper reconoce el miembro a expandir tal como lo declara su tipo, no como lo hereda otro.
			var propiedad = p_origen.Type.GetProperty(p_segmentos[0])!;
			return Accede(System.Linq.Expressions.Expression.Property(p_origen, propiedad.DeclaringType!.GetProperty(propiedad.Name)!), p_segmentos[1..]);
		}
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
