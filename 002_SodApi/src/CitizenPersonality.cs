/*
 * A value type holding six float personality trait scores, copied by value.
 */
namespace SodApi;

public struct CitizenPersonality
{
    public float Humility;
    public float Emotionality;
    public float Extraversion;
    public float Agreeableness;
    public float Conscientiousness;
    public float Creativity;
}
