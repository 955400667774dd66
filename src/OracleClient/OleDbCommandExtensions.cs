using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;

namespace Dalrazo.Bd.OracleClient
{
    public static class OleDbCommandExtensions
    {
        public static void ConvertNamedParametersToPositionalParameters(this IDbCommand command)
        {
            List<IDbDataParameter> newParameters = new List<IDbDataParameter>();
            command.CommandText = Regex.Replace(
                    command.CommandText, @"(@\w*)",
                    (match) =>
                    {
                        // Parameters are looked up by name without the leading "@"; a placeholder
                        // used again gets a separate copy each time, so the list matches the "?"
                        // markers one for one.
                        IDbDataParameter parameter = command.Parameters.OfType<IDbDataParameter>().FirstOrDefault(a =>
                                                         "@" + a.ParameterName == match.Groups[1].Value);
                        if (parameter == null)
                        {
                            // An "@" that names no parameter (a database link, a variable) stays.
                            return match.Value;
                        }
                        if (!newParameters.Contains(parameter))
                        {
                            // The first use keeps the caller's own parameter, so it receives any
                            // output value.
                            newParameters.Add(parameter);
                        }
                        else
                        {
                            int index = newParameters.Count;
                            IDbDataParameter newParameter = command.CreateParameter();
                            // The index gives unique names in placeholder order, e.g.
                            // "@parameter0", "@parameter1".
                            newParameter.ParameterName = @"@parameter" + index;
                            newParameter.Direction = parameter.Direction;
                            newParameter.DbType = parameter.DbType;
                            newParameter.Size = parameter.Size;
                            newParameter.Scale = parameter.Scale;
                            newParameter.Precision = parameter.Precision;
                            newParameter.Value = parameter.Value;
                            newParameters.Add(newParameter);
                        }


                        return "?";

                    });
            // Cleared only after every match is handled, since the lookups above still read the
            // original parameters.
            command.Parameters.Clear();
            foreach (IDbDataParameter newParameter in newParameters)
            {
                command.Parameters.Add(newParameter);
            }
        }
    }
}
