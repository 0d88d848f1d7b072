using System.Runtime.CompilerServices;
using BraneRen.Core.Agent;
using BraneRen.Core.Entities;
using BraneRen.Core.Governance;

namespace BraneRen.Core.Evaluation;
