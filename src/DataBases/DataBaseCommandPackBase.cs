/*
 * Packs a SQL text together with a list of named parameter values that carry no database type, so
 * provider classes such as MicrosoftSQLServerCommand can turn it into a real command.
 */
using System;
using System.Collections.Generic;

namespace FenviVo.DataBases
{
    public class DataBaseCommandParameter
    {
        protected String _Name;
        protected Object _Value;

        public DataBaseCommandParameter(String name, Object val = null)
        {
            _Name = name;
            _Value = val;
        }
        public String ParameterName { get { return _Name; } }
        public Object ParameterValue { get { return _Value; } set { _Value = value; } }
        public override string ToString()
        {
            return "Name:" + _Name + ",Value:" + _Value.ToString();
        }
    }
    public abstract class DataBaseCommandPackBase
    {
        protected String _CommandBody;
        protected List<DataBaseCommandParameter> _CommandParameters;

        protected void SetCommandBody(String SQLCommand)
        {
            _CommandBody = SQLCommand;
            // The parameter list is created only here, so a subclass must call SetCommandBody
            // before AddParameter; calling it again keeps the existing parameters.
            if (_CommandParameters == null)
            {
                _CommandParameters = new List<DataBaseCommandParameter>();
            }
        }

        public void AddParameter(String ParameterName, Object ParameterValue)
        {
            // Names are not checked, so adding the same name twice keeps both entries.
            _CommandParameters.Add(new DataBaseCommandParameter(ParameterName, ParameterValue));
        }
        public String CommandBody { get { return _CommandBody; } }
        public List<DataBaseCommandParameter> CommandParameters { get { return _CommandParameters; } }
    }
}
