using ObvaTix.Application.Audit;
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;
using SecurityTickets = ObvaTix.Application.Samples;

namespace ObvaTix.Application.Samples;
