using ObvaTix.Application.Audit;
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Samples;
