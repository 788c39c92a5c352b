using ObvaTix.Application.AppErrors;
using ObvaTix.Application.Audit;
using ObvaTix.Application.Boxes;
using ObvaTix.Application.Fields;
using ObvaTix.Application.Ownership;
using ObvaTix.Application.Placements;
using ObvaTix.Domain.Boxes;
using ObvaTix.Domain.Fields;
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;
using SecurityTickets = ObvaTix.Domain.Security.Tickets;

namespace ObvaTix.Application.Samples;
