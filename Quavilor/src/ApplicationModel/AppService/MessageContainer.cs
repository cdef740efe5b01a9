/*
 * Packs a method call into a property set and, on the receiving side, runs it by reflection on one
 * of several candidate objects, then packs the result back. A sender builds a container from a
 * method name and arguments. These are stored under the method-name key and numbered parameter
 * keys, and any argument whose type lies outside the System namespace becomes an XML string. A
 * receiver builds a container from the incoming set and its instances, picks the first instance
 * with a matching public method, and rebuilds the arguments, deserializing XML where the declared
 * parameter type needs it. Invoking stores the result under the return key, and the sender's
 * ParseResponseMessage reverses that conversion; failures along the way are logged and give null
 * or empty values instead of throwing.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Quavilor.ApplicationModel.AppService
{
	public class MessageContainer
	{
		private object _selectedInstance;
		private MethodInfo _methodInfo;
		private Type _returnType;

		public IPropertySet Message { get; private set; }
		public string MethodName { get; private set; }
		public object[] Parameters { get; private set; }

		private readonly string ParameterKeyPrefix = "Parameter";
		private readonly string MethodNameKey = "MethodName";
		private readonly string ReturnKey = "return";

		public MessageContainer(IPropertySet message, List<object> instances)
		{
			Message = message;
			// LastOrDefault means a repeated key resolves to its last entry, and a missing key
			// leaves MethodName null.
			MethodName = message.LastOrDefault(x => x.Key.Equals(MethodNameKey)).Value as string;
			foreach (var item in instances)
			{
				var objectType = item.GetType();
				// Matching is by name only, so the first public method with that name is used
				// whatever its parameter count.
				_methodInfo = objectType.GetRuntimeMethods().FirstOrDefault(x => x.IsPublic && x.Name.Equals(MethodName));

				if (_methodInfo != null)
				{
					_selectedInstance = item;
					_returnType = _methodInfo.ReturnType;
					Parameters = GetParameters(message, _methodInfo.GetParameters());
					// Stops at the first instance in list order that has the method; if none has
					// it, no instance is selected and InvokeMethod only logs.
					break;
				}
			}
		}

		public MessageContainer(string methodName, params object[] parameters)
		{
			MethodName = methodName;
			Parameters = parameters;
			Message = CreateMessage(methodName, parameters);
		}

		private IPropertySet CreateMessage(string methodName, object[] parameters)
		{
			var valueSet = new ValueSet();
			try
			{
				valueSet.Add(MethodNameKey, methodName);
				if (parameters != null)
				{
					for (int i = 0; i < parameters.Length; i++)
					{
						var item = parameters[i];
						if (item != null)
						{
							Type itemType = item.GetType();
							// Types outside System travel as XML strings: an int stays as is under
							// "Parameter0", while a custom class argument in second place becomes
							// its XML under "Parameter1". Null arguments are stored as null.
							if (itemType.Namespace != "System")
							{
								item = ConvertParameterToXml(item, itemType);
							}
						}

						valueSet.Add(ParameterKeyPrefix + i.ToString(), item);
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex?.ToString());
			}
			return valueSet;
		}

		public ValueSet ToValueSet()
		{
			ValueSet valueSet = new ValueSet();
			// Copies every entry of Message into a new ValueSet rather than returning Message
			// itself.
			foreach (var item in Message)
			{
				valueSet.Add(item);
			}
			return valueSet;
		}

		public ApplicationDataCompositeValue ToApplicationDataCompositeValue()
		{
			ApplicationDataCompositeValue compositeValue = new ApplicationDataCompositeValue();
			foreach (var item in Message)
			{
				compositeValue.Add(item);
			}
			return compositeValue;
		}

		private object InvokeMethod()
		{
			object returnValue = null;

			try
			{
				if (_selectedInstance != null)
				{
					if (_methodInfo != null)
					{
						// A void method is started on a background task and not awaited, so this
						// path returns null without waiting for the call.
						if (_returnType == typeof(void))
						{
							Task.Run(() =>
							{
								returnValue = _methodInfo?.Invoke(_selectedInstance, Parameters);
							});
						}
						else
						{
							returnValue = _methodInfo?.Invoke(_selectedInstance, Parameters);
							// Mirrors CreateMessage: a return type outside System is sent back as
							// an XML string.
							if (_returnType?.GetTypeInfo().Namespace != "System" && _returnType != null)
							{
								returnValue = ConvertParameterToXml(returnValue, _returnType);
							}
						}
					}
				}
				else
				{
					LogManager.Instance.Write("Selected instance is null.");
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex?.ToString());
			}

			return returnValue;
		}

		public ValueSet InvokeMethodReturnValueSet()
		{
			var returnValueSet = new ValueSet();
			var returnValue = InvokeMethod();
			returnValueSet.Add(ReturnKey, returnValue);
			return returnValueSet;
		}

		public ApplicationDataCompositeValue InvokeMethodReturnCompositeValue()
		{
			var returnValueSet = new ApplicationDataCompositeValue();
			var returnValue = InvokeMethod();
			returnValueSet.Add(ReturnKey, returnValue);
			return returnValueSet;
		}

		public T ParseResponseMessage<T>(IPropertySet responseMessage, T defaultReturnValue)
		{
			var returnValue = defaultReturnValue;
			object returnValueString = null;

			// A null response or one without the return key keeps defaultReturnValue.
			if ((responseMessage == null) || (!responseMessage.TryGetValue(ReturnKey, out returnValueString)))
			{
				LogManager.Instance.Write("Return value is null.");
			}
			else
			{
				var returnValueType = typeof(T);
				// Types outside System are deserialized from the XML string; for System types the
				// stored value is cast directly, and a stored null also keeps the default.
				if (returnValueType.Namespace != "System")
				{
					returnValue = (T)ConvertXmlToParameter(returnValueString as string, returnValueType);
				}
				else if (returnValueString != null)
				{
					returnValue = (T)returnValueString;
				}
			}

			return returnValue;
		}


		private object[] GetParameters(IPropertySet message, ParameterInfo[] parameterInfos)
		{
			try
			{

				// Parameters is filled only when still null, and stays null for a method with no
				// parameters.
				if (Parameters == null)
				{
					if (parameterInfos.Length != 0)
					{
						Parameters = new object[parameterInfos.Length];
					}
					for (int i = 0; i < parameterInfos.Length; i++)
					{
						// Argument i is read from the key "Parameter" plus i, so the third
						// argument comes from "Parameter2"; a missing key yields null.
						object parameter = message.FirstOrDefault(x => x.Key.Equals(ParameterKeyPrefix + i.ToString())).Value;
						var parameterType = parameterInfos[i].ParameterType;
						if (parameterType.Namespace != "System" && parameter != null)
						{
							parameter = ConvertXmlToParameter(parameter as string, parameterType);
						}

						Parameters[i] = parameter;
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex?.ToString());
			}
			return Parameters;
		}

		private string ConvertParameterToXml(object value, Type valueType)
		{
			string xmlString = string.Empty;

			try
			{
				using (var stringWriter = new MemoryStream())
				{
					XmlSerializer xmlSerializer = new XmlSerializer(valueType);
					// Serializes into memory, then rewinds to position 0 so the reader sees the
					// whole document.
					xmlSerializer.Serialize(stringWriter, value);

					stringWriter.Position = 0;
					using (TextReader tr = new StreamReader(stringWriter))
					{
						xmlString = tr.ReadToEnd();
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex?.ToString());
			}

			// Returns the empty string when serialization fails.
			return xmlString;
		}

		private object ConvertXmlToParameter(string xmlString, Type parameterType)
		{
			object obj = null;

			try
			{
				XmlSerializer xmlSerializer = new XmlSerializer(parameterType);
				using (TextReader textReader = new StringReader(xmlString))
				{
					obj = xmlSerializer.Deserialize(textReader);
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("Exception : " + ex?.ToString());
			}

			// Returns null when deserialization fails, which ParseResponseMessage then casts to T.
			return obj;
		}
	}
}
