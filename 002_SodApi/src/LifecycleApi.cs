namespace SodApi {
}
