/*
 * Adds an S3Link payload, from the DynamoDB data model library, to the inherited Id.
 */
using Amazon.DynamoDBv2.DataModel;

namespace ValmeTix
{
    public class Update : UpdateIdentifier
    {

        public S3Link Payload { get; set; }
    }
}
