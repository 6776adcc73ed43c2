using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;

namespace Leadtools.Services.Twain.Host
{
   /// <summary>
   /// WebHttpBehavior with the places where Mono's WCF fails on these contracts mended through
   /// WCF's own extension points: wrapped JSON bodies of two or more parameters, a null Stream
   /// result, query variables of type object, and faults.
   /// </summary>
   public class MonoWebHttpBehavior : WebHttpBehavior
   {
      protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
      {
         if (operationDescription.Behaviors.Find<WebInvokeAttribute>() == null)
            return base.GetRequestDispatchFormatter(operationDescription, endpoint);
         return new WrappedJsonFormatter(operationDescription);
      }

      /// <summary>
      /// A Stream operation that answers null sends no body, where Mono's formatter writes "null".
      /// </summary>
      protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
      {
         IDispatchMessageFormatter formatter = base.GetReplyDispatchFormatter(operationDescription, endpoint);
         if (operationDescription.Messages[1].Body.ReturnValue.Type != typeof(Stream))
            return formatter;
         return new EmptyStreamFormatter(formatter);
      }

      protected override QueryStringConverter GetQueryStringConverter(OperationDescription operationDescription)
      {
         return new ObjectQueryStringConverter();
      }

      protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
      {
         endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new MessageErrorHandler());
      }

      /// <summary>
      /// The JSON body arrives as XML: a root element holding one element per parameter, each
      /// read with the serializer of that parameter's type. A parameter left out keeps its
      /// default.
      /// </summary>
      class WrappedJsonFormatter : IDispatchMessageFormatter
      {
         readonly OperationDescription _operation;

         public WrappedJsonFormatter(OperationDescription operation)
         {
            _operation = operation;
         }

         public void DeserializeRequest(Message message, object[] parameters)
         {
            var parts = _operation.Messages[0].Body.Parts;
            for (int i = 0; i < parts.Count; i++)
               parameters[i] = parts[i].Type.IsValueType ? Activator.CreateInstance(parts[i].Type) : null;
            if (message.IsEmpty)
               return;

            XmlDictionaryReader reader = message.GetReaderAtBodyContents();
            reader.ReadStartElement();
            while (reader.IsStartElement())
            {
               MessagePartDescription part = parts.FirstOrDefault(p => p.Name == reader.LocalName);
               if (part == null)
                  reader.Skip();
               else
                  parameters[parts.IndexOf(part)] = new DataContractJsonSerializer(part.Type).ReadObject(reader, false);
            }
         }

         public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
         {
            throw new NotSupportedException("Replies go through the reply formatter.");
         }
      }

      class EmptyStreamFormatter : IDispatchMessageFormatter
      {
         readonly IDispatchMessageFormatter _inner;

         public EmptyStreamFormatter(IDispatchMessageFormatter inner)
         {
            _inner = inner;
         }

         public void DeserializeRequest(Message message, object[] parameters)
         {
            throw new NotSupportedException("Requests go through the request formatter.");
         }

         public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
         {
            return _inner.SerializeReply(messageVersion, parameters, result ?? Stream.Null);
         }
      }

      /// <summary>
      /// A query variable of type object arrives as its string, as .NET's converter gives it.
      /// </summary>
      class ObjectQueryStringConverter : QueryStringConverter
      {
         public override bool CanConvert(Type type)
         {
            return type == typeof(object) || base.CanConvert(type);
         }

         public override object ConvertStringToValue(string parameter, Type parameterType)
         {
            return parameterType == typeof(object) ? parameter : base.ConvertStringToValue(parameter, parameterType);
         }
      }

      /// <summary>
      /// Answers a failed operation with HTTP 500 and its message as a JSON string, and keeps the
      /// service up.
      /// </summary>
      class MessageErrorHandler : IErrorHandler
      {
         public bool HandleError(Exception error)
         {
            return true;
         }

         public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
         {
            fault = Message.CreateMessage(version, null, error.Message, new DataContractJsonSerializer(typeof(string)));
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            fault.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty
            {
               StatusCode = HttpStatusCode.InternalServerError,
               Headers = { { HttpResponseHeader.ContentType, "application/json" } }
            });
         }
      }
   }
}
