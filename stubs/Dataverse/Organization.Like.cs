// Stand-in for Dataverse: LIKE-style conditions. FakeXrmEasy turns them into a regular expression that escapes "(" but
// not ")", so a pattern holding ")" (such as "%(automatic)") fails; while the query runs, ")" becomes the class "[)]".
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Organization
	{
		private static readonly HashSet<ConditionOperator> PatternOperators = new HashSet<ConditionOperator>
		{
			ConditionOperator.Like, ConditionOperator.NotLike, ConditionOperator.BeginsWith, ConditionOperator.DoesNotBeginWith,
			ConditionOperator.EndsWith, ConditionOperator.DoesNotEndWith, ConditionOperator.Contains, ConditionOperator.DoesNotContain,
		};

		/// <summary>Quotes ")" in the query's pattern values in place; the returned action puts the values back.</summary>
		private static Action QuoteParentheses(OrganizationRequest request)
		{
			var changed = new List<(DataCollection<object> values, int index, object value)>();
			if (request.Parameters.TryGetValue("Query", out var value) && value is QueryExpression query)
			{
				Quote(query.Criteria, changed);
				Quote(query.LinkEntities, changed);
			}
			return () => { foreach (var (values, index, old) in changed) values[index] = old; };
		}

		private static void Quote(DataCollection<LinkEntity> links, List<(DataCollection<object>, int, object)> changed)
		{
			foreach (var link in links)
			{
				Quote(link.LinkCriteria, changed);
				Quote(link.LinkEntities, changed);
			}
		}

		private static void Quote(FilterExpression filter, List<(DataCollection<object>, int, object)> changed)
		{
			if (filter == null) return;
			foreach (var condition in filter.Conditions)
			{
				if (!PatternOperators.Contains(condition.Operator)) continue;
				for (var i = 0; i < condition.Values.Count; i++)
					if (condition.Values[i] is string text && text.Contains(')'))
					{
						changed.Add((condition.Values, i, text));
						condition.Values[i] = text.Replace(")", "[)]");
					}
			}
			foreach (var child in filter.Filters) Quote(child, changed);
		}
	}
}
