/*
 * Connects LLEAP manikin parameters and user-defined variables (UDVs) to named properties on the
 * VIST link. Each binding creates a PropertyChanger that both sides meet at. Manikin handlers and
 * RSI observers assign its value, and the writeBack delegates registered on it push values out to
 * the VIST property, to the manikin parameter or UDV, and to logging. SetupParameters wires the
 * session-level events. The Subscribe, Bind and AddSimple methods are then called once per
 * variable, each with a converter from the RSI string form to the typed value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RSI_client;
using LaerdalSimulatorAPI;
using System.ComponentModel;

namespace DallaVel
{
        class LLEAPIntegration
    {


        /// <summary>
        /// Raised from SetupParameters whenever the manikin's simulationID parameter changes.
        /// </summary>
        public delegate void RestartPlugin();
        public event RestartPlugin RestartPluginEvent;
        VISTCommunication vistCommunication;
        private IManikin manikin;
        /// <summary>
        /// Null until SetupParameters runs. After that, its bool value is mirrored to the VIST
        /// property lleapIsPaused on every change.
        /// </summary>
        public IParameterAppEventBool pauseEvent;

      

        public LLEAPIntegration(VISTCommunication vistCommunication, IManikin manikin)
        {
            this.vistCommunication = vistCommunication;
            this.manikin = manikin;
            

        }

        /// <summary>
        /// Each call attaches a fresh set of handlers, so calling it twice would raise
        /// RestartPluginEvent twice and forward the pause state twice per change.
        /// </summary>
        public void SetupParameters() 
        {
            


            IValueChanged scenarioFileParameter = manikin.GetParameterAppValue<String>("CurrentSessionDescriptor");
            scenarioFileParameter.ValueChanged += delegate(object sender, PropertyChangedEventArgs args)
            {
            };


            IValueChanged SessionIDParameter = manikin.GetParameterAppValue<int>("simulationID");
            // Any change to simulationID raises RestartPluginEvent; the new id itself is not read.
            SessionIDParameter.ValueChanged += delegate(object sender, PropertyChangedEventArgs args)
            {
                RestartPluginEvent();
            };
            pauseEvent = manikin.GetParameterAppEventBool(LLEAPComConstants.PauseSimulationAppEventName);

            (pauseEvent as IValueChanged).ValueChanged += delegate(object sender, PropertyChangedEventArgs args)
            {
                // Reads pauseEvent.Value when the event fires, so VIST gets the state current at
                // that moment.
                vistCommunication.SetProperty("lleapIsPaused", pauseEvent.Value);
             
            };
         }


        /// <summary>
        /// Looks up the first UDV whose name is exactly udvPrefix + name and casts it to the
        /// requested interface. A missing name and a variable of another interface both give null.
        /// In both cases the full prefixed name goes into missingUDVs and IsSubscribed is left
        /// alone. For example, prefix "P_" with name "Rate" looks up "P_Rate" and records "P_Rate"
        /// if it is absent.
        /// </summary>
        public void SubscribeToUDV<UDV>(List<IUserDefinedVariable> udvs, string name, string udvPrefix, List<string> missingUDVs, out UDV udv) where UDV : class, IUserDefinedVariable
        {
            udv = udvs.Find((IUserDefinedVariable v) => v.Name == udvPrefix + name) as UDV;
       

            if (udv != null)
            {
                udv.IsSubscribed = true;
            }
            else {
                missingUDVs.Add(udvPrefix + name);
       
            }
            
        }
        /// <summary>
        /// Overload with an empty prefix, so name must match the UDV name exactly.
        /// </summary>
        public void SubscribeToUDV<UDV>(List<IUserDefinedVariable>udvs, string name, List<string> missingUDVs, out UDV udv) where UDV : class, IUserDefinedVariable
        {
            SubscribeToUDV<UDV>(udvs, name,"",missingUDVs, out udv);
        
            
            
        }

        /// <summary>
        /// Creates a string UDV only when no UDV with that name is in udvs; an existing one keeps
        /// its value and value is ignored. An existing UDV of any type other than String aborts
        /// with IncompatibleScenarioException, since the scenario already defines the name with
        /// another type.
        /// </summary>
        public void addUDVIfNotExisting(List<IUserDefinedVariable> udvs, string name, string value)
        {
            IUserDefinedVariable udv = udvs.Find((IUserDefinedVariable v) => v.Name == name);
            
            if (udv == null)
            {
                AddUDV(name, value, udvs);
                
            }
            else
            {
                Console.WriteLine("Trying to add UDV but " + name + " is found in session");
                if (udv.Type != UserDefinedVariableTypeEnum.String)
                 {
                    Console.WriteLine("UDV " + name + " is found in session. Type = " + udv.Type.ToString());
                    throw new IncompatibleScenarioException("You are running a non compatible scenario file. Restart the simulator and chose another scenario", "Incompatible Scenario");
                }
                
            }
        }
        /// <summary>
        /// Creates the UDV on the manikin and appends it to udvs, so later lookups in the same list
        /// find it. An exception from the manikin and a null result both leave udvs unchanged, and
        /// neither is reported.
        /// </summary>
        public void AddUDV(string name, string value, List<IUserDefinedVariable> udvs)
        {
            try
            {
                IUserDefinedVariableString tmp = manikin.AddUserDefinedVariable(name, value); 
               
                
                if (tmp != null)
                {
                    
                    udvs.Add(tmp);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The UDV is looked up as udvPrefix + name and bound to the VIST property vistPrefix +
        /// name, but only when the lookup succeeded. The defaults differ from BindVISTVariable:
        /// VIST write access is off here and on there.
        /// </summary>
        public void SubscribeAndBindUDV<UDV>(List<IUserDefinedVariable> udvs, string name, string udvPrefix, string vistPrefix, List<string> missingUDVs, out UDV udv, bool lleapWritingAccess = true, bool vistWritingAccess = false) where UDV : class, IUserDefinedVariable
        {
            SubscribeToUDV(udvs, name,udvPrefix, missingUDVs, out udv);
            if (udv != null)
            {
                BindVISTVariable<UDV>(udv, vistPrefix+name, lleapWritingAccess, vistWritingAccess);
            }
            
           
        }

     
        /// <summary>
        /// lleapWritingAccess controls whether UDV changes flow into the changer. vistWritingAccess
        /// controls whether VIST changes do. The setter writeBack is registered in every case, so
        /// changer values always reach both the UDV and the VIST property.
        /// </summary>
        void BindVISTVariableImpl<UDV, T>(UDV udv, PropertyChanger<T> changer, string VISTVariable, bool lleapWritingAccess, bool vistWritingAccess,
            Func<string, T> converterFunc, Action<UDV, T> setter) where UDV : class, IUserDefinedVariable where T : IComparable<T>
        {


            if (lleapWritingAccess)
            {
                udv.StringValueChanged +=
                    (sender, args) =>
                    {
                        // Converts the UDV's string form, so converterFunc must accept whatever
                        // StringValue produces for this type.
                        changer.value = converterFunc(udv.StringValue);
                    };
            }



            // readOnly is the inverse of vistWritingAccess. With VIST write access off, no
            // observer is installed and the VIST property is only written to, never read.
            AddRSIProperty(changer, VISTVariable, converterFunc, !vistWritingAccess);

            changer.writeBack.Add(delegate(T val)
            {
                setter(udv, val);
                Logger.Instance().debug("Rsi variable " + VISTVariable + " changed to: " + val.ToString());
            });


        }
  
       

        /// <summary>
        /// Picks the value type, parser and typed setter from the UDV's runtime Type. A Type
        /// outside the four cases binds nothing.
        /// </summary>
        public void BindVISTVariable<UDV>(UDV pluginVariable,string VISTVariable, 
            bool lleapWritingAccess = true, bool vistWritingAccess = true) where UDV : class, IUserDefinedVariable
        {

           

            switch (pluginVariable.Type)
            {
                case UserDefinedVariableTypeEnum.Bool:

                    // Convert.ToBoolean accepts "True" or "false" in any case; other text throws
                    // FormatException inside the change handler.
                    BindVISTVariableImpl<UDV, bool>(pluginVariable, new PropertyChanger<bool>(), VISTVariable, lleapWritingAccess, vistWritingAccess, (v) => Convert.ToBoolean(v), (v, val) => (v as IUserDefinedVariableBool).Value = val);
                    break;

                case UserDefinedVariableTypeEnum.Double:
                    // Invariant culture means VIST text "0.5" parses as 0.5 even on a machine
                    // whose locale uses a decimal comma.
                    BindVISTVariableImpl<UDV, double>(pluginVariable, new PropertyChanger<double>(), VISTVariable, lleapWritingAccess,
                        vistWritingAccess, v => Double.Parse(v, CultureInfo.InvariantCulture), (v, val) => (v as IUserDefinedVariableDouble).Value = val);
                    break;

                case UserDefinedVariableTypeEnum.Integer:
                    // "12" converts to 12; text such as "1.5" throws FormatException.
                    BindVISTVariableImpl<UDV, int>(pluginVariable, new PropertyChanger<int>(), VISTVariable, lleapWritingAccess, vistWritingAccess,
                       v => Convert.ToInt32(v), (v, val) => (v as IUserDefinedVariableInteger).Value = val);
                    break;

                case UserDefinedVariableTypeEnum.String:
                    BindVISTVariableImpl<UDV, string>(pluginVariable, new PropertyChanger<string>(), VISTVariable, lleapWritingAccess, vistWritingAccess, v => v, (v, val) => (v as IUserDefinedVariableString).Value = val);
                    break;
            }
           

           
        }




        


        /// <summary>
        /// Overload where the manikin parameter and the VIST property share one name, and the
        /// manikin side stays writable.
        /// </summary>
        public void AddSimpleParameterValue<U>(String parameter_name,
            Func<String, U> conv) where U : IComparable<U>
        {
            AddSimpleParameterValue<U>(parameter_name, parameter_name, conv);
        }

        /// <summary>
        /// Binds a manikin parameter value to a VIST property in both directions. laerdalReadOnly
        /// only stops changer values from being written to the manikin; manikin changes still flow
        /// out. The VIST observer is always installed, because readOnly is passed as false.
        /// </summary>
        public void AddSimpleParameterValue<U>(String parameter_name, String rsi_parameter_name,
       Func<String, U> conv, bool laerdalReadOnly = false) where U : IComparable<U>
        {
          




            PropertyChanger<U> changer = new PropertyChanger<U>();
            IParameterAppValue<U> parameter = manikin.GetParameterAppValue<U>(parameter_name);
            AddLaerdalProperty<U>(changer, parameter, laerdalReadOnly);
            AddRSIProperty<U>(changer, rsi_parameter_name, conv, false);

            changer.writeBack.Add(delegate(U state) { PrintStatus(parameter_name + " changed to: " + state.ToString()); });

            // Seeded last, once every writeBack is registered, so any writeBack triggered by this
            // assignment already includes the VIST, manikin and status delegates.
            changer.value = parameter.Value;

         

           

        }


        /// <summary>
        /// Binds an enum parameter through its string form. The VIST property has the parameter's
        /// name and carries text unconverted, and conv turns that text into the enum when writing
        /// to the manikin. With noReadParameter set, a manikin change does not update the changer.
        /// Instead the parameter is reset to conv(changer.value), putting the VIST-side value back
        /// onto the manikin.
        /// </summary>
        public void AddSimpleParameterEnum<U>(String parameter_name,
            Func<string, U> conv,bool noReadParameter = false) where U : struct, IConvertible, IComparable
        {
            PropertyChanger<string> changer = new PropertyChanger<string>();
            IParameterAppEnum<U> parameter = manikin.GetParameterAppEnum<U>(parameter_name);
            
            ((IValueChanged)parameter).ValueChanged += delegate(object sender, PropertyChangedEventArgs args)
            {
                if (!noReadParameter)
                {
                    changer.value = parameter.Value.Value.ToString();
                }
                else
                {
                    parameter.EnumValue = conv(changer.value);
                }
               
            };
            changer.writeBack.Add(delegate(string value)
            {
                parameter.EnumValue = conv(value);
            });

            // Identity converter, because this changer already holds strings.
            AddRSIProperty(changer, parameter_name, x=>x);
            
            changer.writeBack.Add(delegate(String state) { PrintStatus(parameter_name + " changed to: " + state.ToString()); });


            changer.value = parameter.Value.Value.ToString();
            
           
        }


        /// <summary>
        /// Every writeBack sends prop.value, not the delegate's argument, to the VIST property.
        /// Unless readOnly is set, VIST changes to that property are parsed with conv and assigned
        /// to the changer.
        /// </summary>
        private void AddRSIProperty<U>(PropertyChanger<U> prop, string property, Func<string, U> conv, bool readOnly = false) where U : IComparable<U> 
        {
            prop.writeBack.Add(delegate(U value) { vistCommunication.SetProperty(property, prop.value); });

            if (!readOnly)
            {
                vistCommunication.AddPropertyChangedObserver(property, delegate(RSIClient.Property obj)
                {
                    prop.value = conv(obj.value);
                });
            }
        }

        /// <summary>
        /// Manikin changes always flow into the changer. readOnly only drops the writeBack that
        /// copies changer values to para.
        /// </summary>
        private void AddLaerdalProperty<U>(PropertyChanger<U> prop, IValue<U> para, bool readOnly = false) where U : IComparable<U>
        {
            ((IValueChanged)para).ValueChanged += delegate(object sender, PropertyChangedEventArgs args)
            {
                prop.value = para.Value;

            };


            if (!readOnly)
            {
                prop.writeBack.Add(delegate(U value) { para.Value = value; });
            }
        }

        
       
        

        private void PrintStatus(String s) {
        }






    }
}
