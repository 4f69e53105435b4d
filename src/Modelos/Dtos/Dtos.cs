/*
 * The API-facing DTOs derive from the domain records without adding members, so both keep the same
 * shape.
 */
using Entities = Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Modelos.Dtos;

public record Aplicacion : Entities.Application;

public record Sesion : Entities.Session;
